/*
 * Shows the OLAP objects of one report axis as a tree built by an AxisTree builder, and turns drag
 * and drop into requests to move objects onto the axis. When dragging out, dimensions can be
 * swapped for their default hierarchies. On drop, the incoming nodes are split into hierarchy
 * unique names and member-property selections, and an optional insertion target is taken from the
 * node under the cursor. The request goes out as a DataChanged "moveobjects" message when hosted,
 * or otherwise as MoveObjectsRequired followed by AfterMoveObjects. The dimension lookups use the
 * engine and connection stored by SetOlapContext, so that call has to come first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.Treeview;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel.HostedControls;
using TalmeVio.ViewModel.ReportDefinition;
using Padding = System.Windows.Forms.Padding;

namespace TalmeVio.Excel.UserInterface
{
    public class AxisTreeView : OlapTreeView, IAxisTreeview
    {
        /// <summary>
        /// Marks the filter text in the inner tree; the constructor sets it to match
        /// case-insensitively and to treat the text as a regular expression.
        /// </summary>
        private TextHighlighter _highlighter;
        /// <summary>
        /// Stored by SetOlapContext and set back to null by Clear; used to look up a dimension's
        /// default hierarchy and the cube's measures hierarchy name during drag and drop.
        /// </summary>
        private DataEngine _dataEngine;
        private Connection _connection;
        /// <summary>
        /// Stays null until the first positioned drag-over creates it, which is why
        /// HideInsertionPoint checks for null.
        /// </summary>
        private PlaceHolderControl _insertionPointPictureBox;
        private bool _isHosted;

        public AxisTreeView()
        {
            TreeBuilder = new AxisTree(TextResources.LangID);
            // The highlighter wraps the inner tree control, so it marks matches on the same nodes
            // that UpdateTreeView rebuilds.
            _highlighter = new TextHighlighter(_treeview);
            _highlighter.Compare = StringComparison.CurrentCultureIgnoreCase;
            _highlighter.SearchType = TalmeVio.Excel.UserInterface.Controls.Treeview.SearchStringTypes.RegularExpression;
        }

        /// <summary>
        /// Narrows the base builder to AxisTree; because of the "as" cast the getter returns null
        /// if the base holds some other builder type.
        /// </summary>
        protected AxisTree TreeBuilder
        {
            get
            {
                return base.TreeBuilder as AxisTree;
            }

            set
            {
                base.TreeBuilder = value;
            }
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);

            // Copies the control's font onto the inner tree so that node text follows Font changes
            // made on this control.
            _treeview.Font = this.Font;
        }

        /// <summary>Gets or sets a value indicating whether the tree shows icons at the nodes.</summary>
        public bool ShowIcons
        {
            get
            {
                // Only the image list is checked, so a tree that shows lines but has no images
                // reads as false; the setter switches lines, plus/minus signs and root lines
                // together with the icons.
                return _treeview.ImageList != null;
            }
            set
            {
                _treeview.ShowLines = value;
                _treeview.ShowPlusMinus = value;
                _treeview.ShowRootLines = value;
                _treeview.ImageList = value ? ImageList : null;
            }
        }

        /// <summary>Gets or sets whether a drag &amp; drop from a dimension returns the dimension or the default hierarchy of the dimension.</summary>
        public bool DragDimensionsAsHierarchies { get; set; }

        public void SetVisibleMeasureGroups(string[] visibleMeasureGroups)
        {
            TreeBuilder.SetVisibleMeasureGroups(visibleMeasureGroups);
            // Rebuilds the tree so the new measure-group filter takes effect straight away.
            UpdateTreeView();
        }

        public void SetOlapContext(DataEngine dataEngine, Connection connection, TalmeVio.Data.ReportDefinition.Axis axis, IUserSettings isettings)
        {
            // Options are loaded only from a UserSettings instance; with null or another
            // IUserSettings type the options stay as they are, but the context is still applied.
            UserSettings settings = isettings as UserSettings;
            if (settings != null)
            {
                OlapTreeView.UpdateOptionsFromSettings(TreeBuilder.Options, settings);
                OnOptionsUpdated(TreeBuilder.Options);
            }

            // Kept here as well as in the builder because
            // GetNodesConvertingDimensionsToHierarchyNodes and OnDragDrop query the engine
            // directly.
            _dataEngine = dataEngine;
            _connection = connection;
            TreeBuilder.SetOlapContext(dataEngine, connection, axis);
            UpdateTreeView();
        }

        public override void Clear()
        {
            // Passing all nulls drops the engine, connection and axis and rebuilds an empty tree;
            // options stay unchanged because no settings are given.
            SetOlapContext(null, null, null, null);
        }

        protected override IDataObject GetDragDataObject(OlapTreeNode dragNode)
        {
            // The data object carries both OlapTreeNode[] and DragDropOlapNode[] holding the
            // converted selection; OnDragDrop reads DragDropOlapNode[] first.
            if (DragDimensionsAsHierarchies)
            {
                // Set the format to include the converted nodes to return hierarchies instead of dimensions
                OlapTreeNode[] nodes = GetSelectedNodesConvertingDimensionsToHierarchyNodes();
                // Starts from the dragged node's own data object, then overwrites both array
                // formats with the whole converted selection rather than just that one node.
                IDataObject ddo = dragNode.GetDragDropDataObject();
                ddo.SetData(typeof(OlapTreeNode[]), nodes);
                ddo.SetData(typeof(DragDropOlapNode[]), nodes.Select(n => new DragDropOlapNode(n.NodeBuilder)).ToArray());
                return ddo;
            }
            else
            {
                return base.GetDragDataObject(dragNode);
            }
        }

        /// <summary>
        /// Returns all selected nodes with any dimension nodes replaced by the default hierarchy for that dimension.
        /// </summary>
        /// <returns>Array of the selected OLAP tree nodes.</returns>
        private OlapTreeNode[] GetSelectedNodesConvertingDimensionsToHierarchyNodes()
        {
            return GetNodesConvertingDimensionsToHierarchyNodes(from OlapTreeNode n in SelectedNodes select n);
        }

        /// <summary>
        /// Keeps input order and replaces each Dimension node with a new node for the hierarchy
        /// named by the dimension's XL3_DEFAULT_HIERARCHY property; every other node passes through
        /// unchanged. For example, [dimension D, hierarchy H] becomes [new node for D's default
        /// hierarchy, the same H node].
        /// </summary>
        internal OlapTreeNode[] GetNodesConvertingDimensionsToHierarchyNodes(IEnumerable<OlapTreeNode> nodes)
        {
            List<OlapTreeNode> list = new List<OlapTreeNode>();
            foreach (OlapTreeNode node in nodes)
            {
                if (node.Type == OlapObjectType.Dimension)
                {
                    // We return a node that is not actually in the tree as the default hierarchy
                    list.Add(new OlapTreeNode(new HierarchyNode(_dataEngine, _connection,
                        (HierarchyMetadata)_dataEngine.GetHierProps(_connection, _dataEngine.GetDimProp(_connection, node.UniqueName, "XL3_DEFAULT_HIERARCHY")), Options)));
                }
                else
                {
                    list.Add(node);
                }
            }
            return list.ToArray();
        }
        /// <summary>Occurs when the tree view has required objects to be moved.</summary>
        public event EventHandler<AxisViewModel.MoveObjectsEventArgs> MoveObjectsRequired;
        
        /// <summary>Raises the MoveObjectsRequired event.</summary>
        protected virtual void OnMoveObjectsRequired(AxisViewModel.MoveObjectsEventArgs e)
        {
            MoveObjectsRequired?.Invoke(this, e);
        }
        
        /// <summary>Gets or sets whether drag &amp; drop allows for the positioning of 'move to' items by the position dragged to (optional).  Default is false, in which case objects are always appended to the end of the axis.</summary>
        [DefaultValue(false)]
        public bool AcceptDropPositioning
        {
            get;
            set;
        }

        /// <summary>
        /// Creates on first use a 34x5 transparent, hidden marker that is added to this control and
        /// brought to the front so it draws above the tree.
        /// </summary>
        private PlaceHolderControl GetInsertionPointPictureBox()
        {
            if (_insertionPointPictureBox == null)
            {
                _insertionPointPictureBox = new PlaceHolderControl();
                _insertionPointPictureBox.BackColor = Color.Transparent;
                _insertionPointPictureBox.Margin = new Padding(0);
                _insertionPointPictureBox.Size = new Size(34, 5);
                _insertionPointPictureBox.TabStop = false;
                _insertionPointPictureBox.Visible = false;
                // The marker sits over the tree, so drag events that land on it are sent back
                // through this control's handlers; otherwise the drop would be lost while the
                // cursor is on the marker.
                _insertionPointPictureBox.DragOver += new DragEventHandler(OnDragOver);
                _insertionPointPictureBox.DragDrop += new DragEventHandler(OnDragDrop);
                this.Controls.Add(_insertionPointPictureBox);
                _insertionPointPictureBox.BringToFront();
            }
            return _insertionPointPictureBox;
        }

        private void HideInsertionPoint()
        {
            if (_insertionPointPictureBox != null)
            {
                _insertionPointPictureBox.Visible = false;
            }
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Routes the marker's drag events into the override only while this control accepts
            // drops.
            if (this.AllowDrop)
            {
                OnDragOver(e);
            }
        }

        protected override void OnDragOver(DragEventArgs drgevent)
        {
            // Only the two OLAP node formats are accepted, as a Move; any other data is left to
            // the base handler.
            if (drgevent.Data.GetDataPresent(typeof(OlapTreeNode[])) || drgevent.Data.GetDataPresent(typeof(DragDropOlapNode[])))
            {
                drgevent.Effect = DragDropEffects.Move;

                if (AcceptDropPositioning)
                {
                    // Displacement to client coordinates
                    Point clientLocation = PointToClient(new Point(drgevent.X, drgevent.Y));

                    OlapTreeNode nodeAt = GetNodeAt(clientLocation);
                    if (nodeAt != null)
                    {
                        PlaceHolderControl picturebox = GetInsertionPointPictureBox();
                        // Places the marker 2 pixels above the top of the hovered node, as a line
                        // showing that the drop goes before it; its width is the control width
                        // minus the left and right margins and 3 more pixels.
                        picturebox.Top = nodeAt.Bounds.Top - 2;
                        picturebox.Left = this.Left + this.Margin.Left;
                        picturebox.Width = this.Width - this.Margin.Left - this.Margin.Right - 3;
                        picturebox.Visible = true;
                    }
                    else
                    {
                        HideInsertionPoint();
                    }
                }
            }
            else
            {
                base.OnDragOver(drgevent);
            }
        }

        protected override void OnDragLeave(EventArgs e)
        {
            // Hides the marker when the drag leaves, so it does not stay visible after a cancelled
            // drag.
            HideInsertionPoint();
        }

        /// <summary>Gets or sets whether the tree is used in the Web UI</summary>
        public bool IsHosted
        {
            get
            {
                return _isHosted;
            }
            set
            {
                _isHosted = value;
                // Only true applies anything; setting false later just stores the flag and leaves
                // the handler and the visual changes in place.
                if (_isHosted)
                {
                    _treeview.AfterSelect += new TreeViewEventHandler(_treeview_AfterSelect);   
                    Options.ShowNamedSetsInUnusedAxis = true;
                    BorderStyle = System.Windows.Forms.BorderStyle.None;
                    _treeview.ShowLines = false;
                    _treeview.ShowRootLines = false;
                }
            }
        }

        /// <summary>Exposes the treeviews ShowLines property</summary>
        public bool ShowLines
        {
            get
            {
                return _treeview.ShowLines;
            }
            set
            {
                _treeview.ShowLines = value;
            }
        }

        /// <summary>Exposes the treeviews ShowRootLines property</summary>
        public bool ShowRootLines
        {
            get
            {
                return _treeview.ShowRootLines;
            }
            set
            {
                _treeview.ShowRootLines = value;
            }
        }

        void _treeview_AfterSelect(object sender, TreeViewEventArgs e)
        {
            var node = (OlapTreeNode)e.Node;
            // In hosted mode each selection is reported as DataChanged("select", unique name).
            OnDataChanged("select", node.UniqueName);
        }

        /// <summary>Gets or sets the report that the current object is associated with.</summary>
        public Report Report { get; set; }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            if (this.AllowDrop)
            {
                OnDragDrop(e);
            }
        }

        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            DragDropOlapNode[] nodes = null;

            // Prefers DragDropOlapNode[] and converts OlapTreeNode[] only when that format is
            // missing, so drags from GetDragDataObject use the converted nodes.
            if (drgevent.Data.GetDataPresent(typeof(DragDropOlapNode[])))
            {
                nodes = (DragDropOlapNode[])drgevent.Data.GetData(typeof(DragDropOlapNode[]));
            }
            else if (drgevent.Data.GetDataPresent(typeof(OlapTreeNode[])))
            {
                nodes = ((OlapTreeNode[])drgevent.Data.GetData(typeof(OlapTreeNode[]))).Select(n => new DragDropOlapNode(n.NodeBuilder)).ToArray();
            }

            if (nodes != null)
            {
                List<string> hierarchies = new List<string>();
                List<DragDropOlapNode> selections = new List<DragDropOlapNode>();
                // Dimensions are resolved to their default hierarchy names, hierarchies give their
                // own unique names, and member properties become selections; nodes of any other
                // type are dropped without notice.
                foreach (var node in nodes)
                {
                    switch(node.Type)
                    {
                        case OlapObjectType.Dimension:
                            hierarchies.Add(_dataEngine.GetDimProp(_connection, node.UniqueName, "XL3_DEFAULT_HIERARCHY"));
                            break;
                        case OlapObjectType.Hierarchy:
                            hierarchies.Add(node.UniqueName);
                            break;
                        case OlapObjectType.MemberProperty:
                            selections.Add(node);
                            break;
                    }
                }

                // Stays null when positioning is off, when the cursor is not over a node, or when
                // that node is of some other type; the AcceptDropPositioning summary describes
                // this as appending to the end of the axis.
                string insertHere = null;
                if (AcceptDropPositioning)
                {
                    // Displacement to client coordinates
                    Point clientLocation = PointToClient(new Point(drgevent.X, drgevent.Y));

                    OlapTreeNode nodeAt = GetNodeAt(clientLocation);
                    if (nodeAt != null)
                    {
                        switch (nodeAt.Type)
                        {
                            case OlapObjectType.Hierarchy:
                            case OlapObjectType.MemberProperty:
                                insertHere = nodeAt.UniqueName;
                                break;
                            case OlapObjectType.Dimension:
                                // A dimension node counts as a target only if it is the cube's
                                // measures hierarchy, judged by comparing it with the
                                // XL3_MEASURES_HIERARCHY_UNIQUE_NAME cube property.
                                if (nodeAt.UniqueName == _dataEngine.GetCubeProp(_connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
                                {
                                    insertHere = nodeAt.UniqueName;
                                }
                                break;
                        }
                    }
                    HideInsertionPoint();
                }

                // Reads the axis ID from the builder, so an axis must have been given to
                // SetOlapContext.
                var args = new AxisViewModel.MoveObjectsEventArgs(hierarchies, selections, insertHere, TreeBuilder.Axis.ID, false);

                // Hosted: one DataChanged("moveobjects", args) and no AfterMoveObjects. Otherwise
                // MoveObjectsRequired runs first, so AfterMoveObjects fires only once its handlers
                // have returned.
                if (IsHosted)
                {
                    OnDataChanged("moveobjects", args);
                }
                else
                {
                    OnMoveObjectsRequired(args);
                    OnAfterMoveObjects();
                }
            }
            else
            {
                base.OnDragDrop(drgevent);
            }
        }

        /// <summary>
        /// 	Event for when some data changes in the control, used in the WebUI
        /// </summary>
        public event EventHandler<EventArgs<object[]>> DataChanged;

        /// <summary>
        /// The params are passed on as one array; for example, ("select", name) gives a two-element
        /// payload.
        /// </summary>
        private void OnDataChanged(params object[] parms)
        {
            // Copy to a temporary variable to be thread-safe.
            EventHandler<EventArgs<object[]>> handler = DataChanged;
            if (handler != null)
                handler(this, new EventArgs<object[]>(parms));
        }


        /// <summary>
        /// 	Event for after DnD has completed its move
        /// </summary>
        public event EventHandler AfterMoveObjects;

        protected void OnAfterMoveObjects()
        {
            EventHandler handler = AfterMoveObjects;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 	Gets or sets the filter string.
        /// </summary>
        /// <value>
        /// 	Text to filter on, or null to clear the filter.
        /// </value>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Filter
        {
            get
            {
                return TreeBuilder.Filter;
            }
            set
            {
                // The builder gets the text first, and the highlighter then reads it back through
                // the getter, so both hold the same value before the rebuild.
                TreeBuilder.Filter = value;
                _highlighter.HighlightText = Filter;
                UpdateTreeView();

                //// Autofilters should explore all levels to find any hierarchies or tree nodes that match the search text
                try
                {
                    // Expanding or collapsing every node runs between BeginUpdate and EndUpdate to
                    // avoid redrawing per node; finally makes sure EndUpdate runs even if this
                    // throws.
                    _treeview.BeginUpdate();
                    if (Filter.IsNullOrEmpty())
                    {
                        _treeview.CollapseAll();
                    }
                    else
                    {
                        _treeview.ExpandAll();
                    }
                }
                finally
                {
                    _treeview.EndUpdate();
                }
            }
        }
    }
}
