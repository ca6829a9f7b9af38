/*
 * OlapTreeView wraps a MultiSelectTreeView and mirrors the visible OlapNodes of a TreeBuilder as
 * OlapTreeNodes. UpdateTreeView has the builder rebuild, and CreateNode converts its nodes
 * recursively. Nodes that need loading get a LoadingNode placeholder, and LoadChildren swaps that
 * placeholder for the real children when BeforeExpand fires. Events of the inner tree are
 * re-raised with this control as sender. A rebuild drops expanded state unless
 * SaveCurrentExpandedState is called before it and RestoreExpandedState after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface
{
    /// <summary>
    /// Windows Forms tree of the nodes an OlapTree builder makes. Children of nodes that load
    /// lazily are fetched on first expand, where BeforeNodeChildrenLoaded handlers may supply them.
    /// </summary>
    public class OlapTreeView : UserControl
    {
        /// <summary>
        /// The inner tree that shows the nodes. It is protected so subclasses can reach it
        /// directly.
        /// </summary>
        protected MultiSelectTreeView _treeview;
        /// <summary>
        /// Filled by SaveCurrentExpandedState and read by RestoreExpandedState.
        /// </summary>
        private readonly HashSet<string> _expandedState = new HashSet<string>();
        /// <summary>
        /// Shared by every OlapTreeView and built once, on first read of ImageList.
        /// </summary>
        private static ImageList _imageList;

        public OlapTreeView()
        {
            _treeview = new MultiSelectTreeView { Dock = DockStyle.Fill, ImageList = ImageList, HideSelection = false };
            _treeview.BeforeExpand += (s, e) => LoadChildren(e.Node as OlapTreeNode);
            // A drag starts only when this control allows it and the node's own builder allows it
            // too.
            _treeview.ItemDrag += (s, e) =>
            {
                if (AllowDrag && e.Item is OlapTreeNode node && node.NodeBuilder.AllowDrag)
                    DoDragDrop(GetDragDataObject(node), DragDropEffects.Copy | DragDropEffects.Move);
            };
            // The event is re-raised with this control as sender, so handlers see the OlapTreeView
            // and not the inner tree.
            _treeview.AfterSelect += (s, e) => AfterSelect?.Invoke(this, e);
            _treeview.BeforeSelect += (s, e) => BeforeSelect?.Invoke(this, e);
            _treeview.NodeMouseClick += (s, e) => NodeMouseClick?.Invoke(this, e);
            // Input events of the inner tree go through this control's On... methods, so this
            // control's own events fire for them.
            _treeview.KeyDown += (s, e) => OnKeyDown(e);
            _treeview.MouseClick += (s, e) => OnMouseClick(e);
            _treeview.MouseMove += (s, e) => OnMouseMove(e);
            _treeview.DoubleClick += (s, e) => OnDoubleClick(e);
            _treeview.GotFocus += (s, e) => OnGotFocus(e);
            _treeview.DragEnter += (s, e) => OnDragEnter(e);
            _treeview.DragOver += (s, e) => OnDragOver(e);
            _treeview.DragDrop += (s, e) => OnDragDrop(e);
            _treeview.DragLeave += (s, e) => OnDragLeave(e);
            Controls.Add(_treeview);
        }

        /// <summary>One image per OlapObjectImageType, keyed by its name (blank placeholders).</summary>
        public static ImageList ImageList
        {
            get
            {
                // Each OlapObjectImageType value gets a key here, so any key
                // GetImageKeyForImageType returns exists in the list.
                if (_imageList == null)
                {
                    _imageList = new ImageList { ImageSize = new Size(16, 16) };
                    foreach (OlapObjectImageType type in System.Enum.GetValues(typeof(OlapObjectImageType)))
                        _imageList.Images.Add(GetImageKeyForImageType(type), new Bitmap(16, 16));
                }
                return _imageList;
            }
        }

        public static string GetImageKeyForImageType(OlapObjectImageType type)
        {
            // The enum name is both the image key added to ImageList and the key OlapTreeNode
            // sets, so both sides must use this method.
            return type.ToString();
        }

        /// <summary>Copies the tree display settings of the user into the node options.</summary>
        public static void UpdateOptionsFromSettings(OlapNodeOptions options, UserSettings settings)
        {
            // MaxLevelMembers limits lazy loads, and LoadChildren treats 0 as no limit.
            options.MaxChildNodes = settings.MaxLevelMembers;
            options.ShowMeasureGroups = settings.ShowMeasureGroups;
            // The boolean setting picks one of two sort orders: Alphabetical when true,
            // CubeDefined when false.
            options.MeasureSortOrder = settings.SortMeasuresAlphabetically ? TalmeVio.View.SortOrder.Alphabetical : TalmeVio.View.SortOrder.CubeDefined;
            options.SortOrder = settings.SortDimensionsAlphabetically ? TalmeVio.View.SortOrder.Alphabetical : TalmeVio.View.SortOrder.CubeDefined;
            options.MeasuresShowAggregateColumns = settings.MeasuresShowAggregateColumns;
        }

        /// <summary>
        /// Options and UpdateTreeView read this without a null check, so a subclass has to set it
        /// before either is used.
        /// </summary>
        protected OlapTree TreeBuilder { get; set; }

        public OlapNodeOptions Options => TreeBuilder.Options;

        public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated;

        protected void OnOptionsUpdated(OlapNodeOptions options)
        {
            OptionsUpdated?.Invoke(this, new EventArgs<OlapNodeOptions>(options));
        }

        /// <summary>Handlers set Children to supply the node's children; left null they load the normal way.</summary>
        public class NodeChildrenEventArgs : EventArgs
        {
            public OlapNode Node { get; set; }
            public OlapNode[] Children { get; set; }
        }

        public event EventHandler<NodeChildrenEventArgs> BeforeNodeChildrenLoaded;
        public event TreeViewEventHandler AfterSelect;
        public event TreeViewCancelEventHandler BeforeSelect;
        public event TreeNodeMouseClickEventHandler NodeMouseClick;

        /// <summary>Rebuilds the builder's nodes and the tree from the current context.</summary>
        public virtual void UpdateTreeView()
        {
            // EndUpdate sits in finally, so drawing resumes even if the builder throws.
            _treeview.BeginUpdate();
            try
            {
                // Every existing tree node is replaced, so expanded state is lost here unless it
                // was saved first.
                _treeview.Nodes.Clear();
                TreeBuilder.UpdateTreeView();
                _treeview.Nodes.AddRange(TreeBuilder.Nodes.Where(n => n.Visible).Select(CreateNode).ToArray());
            }
            finally
            {
                _treeview.EndUpdate();
            }
        }

        public virtual void Clear()
        {
            _treeview.Nodes.Clear();
        }

        private static OlapTreeNode CreateNode(OlapNode builder)
        {
            var node = new OlapTreeNode(builder);
            // The placeholder makes the expand sign show and BeforeExpand fire. The cast reaches
            // the base collection, because the Nodes property returns an OlapTreeNodeCollection.
            if (builder.RequiresLoading)
                ((TreeNode)node).Nodes.Add(new OlapTreeNode.LoadingNode());
            else
                node.Nodes.AddRange(builder.Nodes.Where(n => n.Visible).Select(CreateNode));
            return node;
        }

        /// <summary>Loads a lazy node: listeners may supply the children, else at most MaxChildNodes (0: all) are fetched.</summary>
        private void LoadChildren(OlapTreeNode node)
        {
            // A node that does not need loading keeps the children CreateNode built for it.
            if (node == null || !node.NodeBuilder.RequiresLoading)
                return;
            var builder = node.NodeBuilder;
            var e = new NodeChildrenEventArgs { Node = builder };
            BeforeNodeChildrenLoaded?.Invoke(this, e);
            // A handler's array, or null, is stored as the override; null lets the builder load
            // the usual way.
            builder.OverrideChildren = e.Children;
            // For example, with MaxChildNodes 100 and a large child count of 2500, only 100
            // children are retrieved. When MaxChildNodes is 0 or a handler supplied the children,
            // no cap is set.
            if (e.Children == null && builder.Options.MaxChildNodes != 0 && builder.GetLargeChildCount() > builder.Options.MaxChildNodes)
                builder.ChildrenToRetrieve = builder.Options.MaxChildNodes;
            builder.CompleteLoading();
            ((TreeNode)node).Nodes.Clear();
            node.Nodes.AddRange(builder.Nodes.Where(n => n.Visible).Select(CreateNode));
        }

        protected virtual IDataObject GetDragDataObject(OlapTreeNode dragNode)
        {
            // The dragged node's own data object is the base, and the multi-node formats are added
            // to it.
            IDataObject data = dragNode.GetDragDropDataObject();
            OlapTreeNode[] nodes = SelectedNodes.OfType<OlapTreeNode>().ToArray();
            // The selection goes along only if the dragged node is part of it. Dragging an
            // unselected node while three others are selected carries just the dragged node.
            if (!nodes.Contains(dragNode))
                nodes = new[] { dragNode };
            data.SetData(typeof(OlapTreeNode[]), nodes);
            // Both arrays are set, so a drop target can read either the tree nodes or their OLAP
            // descriptions.
            data.SetData(typeof(DragDropOlapNode[]), nodes.Select(n => new DragDropOlapNode(n.NodeBuilder)).ToArray());
            return data;
        }

        public IList SelectedNodes => _treeview.SelectedNodes;

        public OlapTreeNode SelectedNode
        {
            get => _treeview.SelectedNode as OlapTreeNode;
            set => _treeview.SelectedNode = value;
        }

        /// <summary>
        /// A new wrapper is made on each read, over the inner tree's live collection.
        /// </summary>
        public OlapTreeNodeCollection Nodes => new OlapTreeNodeCollection(_treeview.Nodes);

        /// <summary>The point is in this control's client coordinates.</summary>
        public OlapTreeNode GetNodeAt(Point pt)
        {
            // The point goes from this control's coordinates to screen coordinates and then to the
            // inner tree's coordinates, so any offset between the two controls is taken into
            // account.
            return _treeview.GetNodeAt(_treeview.PointToClient(PointToScreen(pt))) as OlapTreeNode;
        }

        public void ClearSelection() => _treeview.ClearSelection();

        public bool AllowDrag { get => _treeview.AllowDrag; set => _treeview.AllowDrag = value; }
        /// <summary>
        /// Setting the value updates this control and the inner tree together; getting it reads
        /// only this control.
        /// </summary>
        public override bool AllowDrop { get => base.AllowDrop; set => base.AllowDrop = _treeview.AllowDrop = value; }
        public bool MultiSelect { get => _treeview.MultiSelect; set => _treeview.MultiSelect = value; }
        public bool ShowToolTips { get => _treeview.ShowNodeToolTips; set => _treeview.ShowNodeToolTips = value; }
        public ImageList StateImageList { get => _treeview.StateImageList; set => _treeview.StateImageList = value; }
        public List<OlapObjectType> UnselectableNodeTypes => _treeview.UnselectableNodeTypes;

        /// <summary>Holds the tree's drawing until the returned object is disposed.</summary>
        public IDisposable SuspendUpdateTreeView()
        {
            // Use the result in a using block, so that each BeginUpdate is matched by one
            // EndUpdate.
            _treeview.BeginUpdate();
            return new Disposer(_treeview.EndUpdate);
        }

        private class Disposer : IDisposable
        {
            private readonly Action _action;
            public Disposer(Action action) { _action = action; }
            public void Dispose() => _action();
        }

        /// <summary>Remembers the unique names of the expanded nodes, for RestoreExpandedState after a rebuild.</summary>
        public void SaveCurrentExpandedState()
        {
            // Each save replaces the previous set and records every loaded node that is expanded,
            // at any depth.
            _expandedState.Clear();
            foreach (var node in AllNodes(_treeview.Nodes).Where(n => n.IsExpanded))
                _expandedState.Add(node.UniqueName);
        }

        public void RestoreExpandedState()
        {
            // Expanding loads lazy children, so the walk reaches nodes below them too.
            var pending = new Queue<OlapTreeNode>(new OlapTreeNodeCollection(_treeview.Nodes));
            while (pending.Count > 0)
            {
                var node = pending.Dequeue();
                // A node missing from the set is skipped along with its whole subtree, because
                // only expanded nodes queue their children. If A was collapsed while its child B
                // stayed expanded, B is never reached.
                if (!_expandedState.Contains(node.UniqueName))
                    continue;
                node.Expand();
                // Children are read after Expand, so children loaded by that expand are checked
                // too.
                foreach (var child in node.Nodes)
                    pending.Enqueue(child);
            }
        }

        private static IEnumerable<OlapTreeNode> AllNodes(TreeNodeCollection nodes)
        {
            foreach (var node in new OlapTreeNodeCollection(nodes))
            {
                yield return node;
                // The cast reaches the base TreeNodeCollection that the recursive call takes.
                foreach (var child in AllNodes(((TreeNode)node).Nodes))
                    yield return child;
            }
        }
    }

    /// <summary>Tree node for one OlapNode of the builder.</summary>
    public class OlapTreeNode : TreeNode, IOlapNode
    {
        public OlapTreeNode(OlapNode nodeBuilder)
            : base(nodeBuilder.Caption)
        {
            NodeBuilder = nodeBuilder;
            // The selected image uses the same key, so the icon does not change when the node is
            // selected.
            ImageKey = SelectedImageKey = OlapTreeView.GetImageKeyForImageType(nodeBuilder.Image);
            ToolTipText = nodeBuilder.Description;
            // The node is bold only when options exist, highlighting is on and the node is a
            // default.
            if (nodeBuilder.Options != null && nodeBuilder.Options.HighlightDefaultSelections && nodeBuilder.IsDefault)
                NodeFont = new Font(Control.DefaultFont, FontStyle.Bold);
            // A disabled node is only greyed here; nothing in this class stops it from being
            // selected.
            if (!nodeBuilder.Enabled)
                ForeColor = SystemColors.GrayText;
        }

        public OlapNode NodeBuilder { get; private set; }
        public OlapObjectType Type => NodeBuilder.Type;
        public string UniqueName => NodeBuilder.UniqueName;
        public string Caption => NodeBuilder.Caption;

        /// <summary>
        /// Null for a top-level node or when the parent is not an OlapTreeNode.
        /// </summary>
        public new OlapTreeNode Parent => base.Parent as OlapTreeNode;

        public new OlapTreeNodeCollection Nodes => new OlapTreeNodeCollection(base.Nodes);

        /// <summary>The node itself and its OLAP description, for drops on other controls.</summary>
        public IDataObject GetDragDropDataObject()
        {
            // The node is stored in three formats: the node itself, its OLAP description, and its
            // unique name as text for targets that take only text.
            var data = new DataObject();
            data.SetData(typeof(OlapTreeNode), this);
            data.SetData(typeof(DragDropOlapNode), new DragDropOlapNode(NodeBuilder));
            data.SetData(DataFormats.Text, UniqueName);
            return data;
        }

        /// <summary>Placeholder child that shows the expand sign until the real children load.</summary>
        internal class LoadingNode : TreeNode
        {
        }
    }
}
