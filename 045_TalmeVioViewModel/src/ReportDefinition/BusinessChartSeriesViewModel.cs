/*
 * Shows one report axis as a tree of OLAP nodes and turns drag-and-drop onto axes into moves of
 * hierarchies and named sets between axes. The constructor copies user settings into an AxisTree's
 * options, binds the tree to the connection and axis, and wraps its root nodes as Children;
 * UpdateChildren can rebuild them later. Drop does not apply a drop here. It resolves the drop
 * into hierarchy unique names, named sets and an insert point, packs them into
 * MoveObjectsEventArgs and raises MoveObjectsRequired. The static MoveObjects then applies those
 * arguments to a Report and returns the axes whose display needs refreshing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ReportDefinition
{
    public class BusinessChartSeriesViewModel : ViewModelBase
    {
        #region Private Fields
        private OlapNodeViewModel _selectedItem;
        private bool? _isSingleSelect;
        private bool _isDragHover;
        #endregion

        #region Public Properties

        public Axis Axis { get; private set; }

        public Data.Connection Connection { get; private set; }

        public Report Report { get; private set; }

        public bool AllowDrag { get; set; }
        public bool AllowDrop { get; set; }

        protected AxisTree TreeBuilder { get; set; }

        public OlapNodeOptions Options
        {
            get { return ((OlapTree)this.TreeBuilder).Options; }
        }

        public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated;

        protected void OnOptionsUpdated(OlapNodeOptions options)
        {
            this.OptionsUpdated?.Invoke(this, new EventArgs<OlapNodeOptions>(options));
        }

        private ObservableCollection<OlapNodeViewModel> _children = new ObservableCollection<OlapNodeViewModel>();
        /// <summary>
        /// Options are set on the tree builder before SetOlapContext and UpdateChildren, so the
        /// first tree build already uses them; showNamedSets only controls
        /// ShowNamedSetsInUnusedAxis.
        /// </summary>
        public BusinessChartSeriesViewModel(ApplicationContext ctx, Axis axis, Report rep, bool showNamedSets = false)
            : base(ctx)
        {
            this.Connection = rep.Connection;
            this.Report = rep;
            this.Axis = axis;
            this.AllowDrag = true;
            this.AllowDrop = true;

            this.TreeBuilder = new AxisTree(this.Context.Settings.LanguageID);
            this.TreeBuilder.Options.SortOrder = Context.Settings.SortDimensionsAlphabetically ? SortOrder.Alphabetical : SortOrder.CubeDefined;
            this.TreeBuilder.Options.DimensionDisplayStyle = Context.Settings.ShowDimensionsInFolders ? DimensionDisplayStyle.FolderDimensionHierarchy : DimensionDisplayStyle.DimensionFolderHierarchy;
            this.TreeBuilder.Options.MaxChildNodes = Context.Settings.MaxLevelMembers;
            this.TreeBuilder.Options.MeasuresShowAggregateColumns = Context.Settings.MeasuresShowAggregateColumns;
            this.TreeBuilder.Options.ShowNamedSetsInUnusedAxis = showNamedSets;

            this.OnOptionsUpdated(this.TreeBuilder.Options);

            this.TreeBuilder.SetOlapContext(this.DataEngine, this.Connection, this.Axis);

            UpdateChildren();

            this.EditAxisObject = new RelayCommand(_ => this.OnEditAxisObject()) ;
        }

        /// <summary>
        /// Rebuilds the tree and refills the existing Children collection rather than replacing it,
        /// so views bound to Children see a clear followed by additions, with new view model
        /// instances for every root node.
        /// </summary>
        public void UpdateChildren()
        {
            this.TreeBuilder.UpdateTreeView();

            Children.Clear();
            Children.AddRange(this.TreeBuilder.Nodes.Select(node => new OlapNodeViewModel(this.Context, node)));
        }

        public ObservableCollection<OlapNodeViewModel> Children
          {
            get { return _children; }
            set
            {
              if (_children != value)
              {
                _children = value;
                OnPropertyChanged("Children");
              }
            }
          }

        public OlapNodeViewModel SelectedItem
        {
            get { return this._selectedItem; }
            set
            {
                if (this._selectedItem != value)
                {
                    this._selectedItem = value;
                    this.OnPropertyChanged("SelectedItem");
                }
            }
        }

        public ICommand EditAxisObject { get; set; }
        /// <summary>
        /// Does nothing on the Filters axis or when nothing is selected; otherwise opens the dialog
        /// matching the selected node's type (tuple set designer, tuple array editor or axis
        /// editor), each set up for this axis, and ignores any other node type.
        /// </summary>
        public void OnEditAxisObject()
        {
            if (this.Axis.ID == Axes.Filters || this.SelectedItem == null)
                return ;

            switch(this.SelectedItem.Type)
            {
                case OlapObjectType.TupleSet:
                    FormExtensions.ShowDialog<ITupleSetDesigner>(f => f.SetupForm(this.Report, this.Axis));
                    return;
                case OlapObjectType.TupleArray:
                    FormExtensions.ShowDialog<ITupleArrayEditor>(f => f.SetContext(this.Axis));
                    return;
                case OlapObjectType.Axis:
                    FormExtensions.ShowDialog<IReportAxisEditor>(f => f.SetupForm(this.Report, this.Axis));
                    return;
            }
        }

        /// <summary>
        /// For some objects, like axes, it doesn't make sense to support multiple selection.
        /// These ia a flag that can be used by the tree context menu to disable the multiple select commands.
        /// </summary>
        public bool? IsSingleSelect
        {
            get { return this._isSingleSelect; }
            set
            {
                if (this._isSingleSelect != value)
                {
                    this._isSingleSelect = value;
                    this.OnPropertyChanged("IsSingleSelect");
                }
            }
        }

        public bool IsDragHover
        {
            get { return this._isDragHover; }
            set
            {
                if (this._isDragHover != value)
                {
                    this._isDragHover = value;
                    this.OnPropertyChanged("IsDragHover");
                }
            }
        }


        /// <summary>
        /// Only a payload carrying a DragDropOlapNode array is accepted, and it is always offered
        /// as a move.
        /// </summary>
        public DragDropEffects GetDropEffects(IDataObject dataObject)
        {
            if (!dataObject.GetDataPresent(typeof(DragDropOlapNode[])))
            {
                return DragDropEffects.None;
            }
            return DragDropEffects.Move;
        }

        public void DropData(IDataObject dataObject, object dataContext, object subContext)
        {
            DragDropOlapNode[] nodes = (DragDropOlapNode[])dataObject.GetData(typeof(DragDropOlapNode[]));
            if (nodes != null)
            {
                this.Drop(nodes, dataContext, subContext);
            }
        }

        /// <summary>
        /// Dragging starts only when the item under the pointer, passed as subContext, is a node
        /// view model.
        /// </summary>
        public DragDropEffects GetDragEffects(object dataContext, object subContext)
        {
            if (!(subContext is OlapNodeViewModel))
            {
                return DragDropEffects.None;
            }
            return DragDropEffects.All;
        }

        /// <summary>
        /// Prefers the node under the pointer, falls back to SelectedItem, and otherwise returns an
        /// empty array; Drop passes an empty array through as an empty move, which MoveObjects
        /// ignores.
        /// </summary>
        public object GetData(object dataContext, object subContext)
        {
            var nodevm = subContext as OlapNodeViewModel;
            if (nodevm != null)
            {
                return new DragDropOlapNode[] { new DragDropOlapNode(nodevm.NodeBuilder) };
            }
            if (this.SelectedItem != null)
            {
                return new DragDropOlapNode[] { new DragDropOlapNode(this.SelectedItem.NodeBuilder) };
            }

            return new DragDropOlapNode[0];
        }

        /// <summary>
        /// The drop must land on an AxisViewModel; any other drop target, or a missing connection,
        /// ends the drop with no event.
        /// </summary>
        private void Drop(DragDropOlapNode[] droppedNodes, object on, object onSub)
        {
            AxisViewModel targetAxis = on as AxisViewModel;
            if (droppedNodes == null || this.Connection == null || targetAxis == null)
            {
                return;
            }

            List<string> hierarchyUniqueNames = new List<string>();
            List<DragDropOlapNode> namedSets = new List<DragDropOlapNode>();
            
            // A dimension is converted to its default hierarchy through a dimension property
            // lookup on the data engine, and a hierarchy is taken as it is; node types other than
            // these three are skipped without notice.
            foreach (DragDropOlapNode dnode in droppedNodes)
            {
                switch (dnode.Type)
                {
                    case OlapObjectType.Dimension:
                        hierarchyUniqueNames.Add(this.DataEngine.GetDimProp(this.Connection, dnode.UniqueName, "XL3_DEFAULT_HIERARCHY"));
                        break;
                    case OlapObjectType.Hierarchy:
                        hierarchyUniqueNames.Add(dnode.UniqueName);
                        break;
                    case OlapObjectType.NamedSet:
                        namedSets.Add(dnode); // Can't insert sets at a point (they aren't on the axis) so just aggregate them
                        break;
                }
            }

            // The insert point is the node dropped on when it is a hierarchy or named set, or a
            // dimension whose unique name equals the cube's measures hierarchy unique name;
            // dropping anywhere else leaves it null.
            string insertBeforeUniqueName = null;
            OlapNodeViewModel hierOnSub = onSub as OlapNodeViewModel;
            if(hierOnSub != null)
            {
                switch(hierOnSub.Type)
                {
                    case OlapObjectType.Dimension:
                        if (hierOnSub.UniqueName == this.DataEngine.GetCubeProp(this.Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
                        {
                            insertBeforeUniqueName = hierOnSub.UniqueName;
                        }
                        break;
                    case OlapObjectType.Hierarchy:
                    case OlapObjectType.NamedSet:
                        insertBeforeUniqueName = hierOnSub.UniqueName;
                        break;
                }
            }

            // The target axis ID comes from this view model's own tree builder, while the
            // single-select flag comes from the AxisViewModel the items were dropped on; a null
            // flag counts as false.
            MoveObjectsEventArgs e = new MoveObjectsEventArgs(hierarchyUniqueNames, namedSets, insertBeforeUniqueName, this.TreeBuilder.Axis.ID, targetAxis.IsSingleSelect ?? false);
            
            //Fire the event up the chain.
            OnMoveObjectsRequired(e);
        }

        public event EventHandler<MoveObjectsEventArgs> MoveObjectsRequired;

        protected void OnMoveObjectsRequired(MoveObjectsEventArgs e)
        {
            this.MoveObjectsRequired?.Invoke(this, e);
        }

        /// <summary>
        /// Holds one requested move; both lists are exposed as read-only wrappers, so handlers
        /// cannot change them through these properties.
        /// </summary>
        public class MoveObjectsEventArgs : EventArgs
        {
            public ReadOnlyCollection<string> HierarchyUniqueNames { get; private set; }
            public ReadOnlyCollection<DragDropOlapNode> NamedSets { get; private set; }
            public string InsertBeforeUniqueName { get; private set; }
            public Axes TargetAxis { get; private set; }
            public bool TargetIsSingleSelect { get; private set; }

            public MoveObjectsEventArgs(List<string> hierarchyUniqueNames,
                                        List<DragDropOlapNode> namedSets,
                                        string insertBeforeUniqueName,
                                        Axes targetAxis,
                                        bool targetIsSingleSelect)
            {
                this.HierarchyUniqueNames = hierarchyUniqueNames.AsReadOnly();
                this.NamedSets = namedSets.AsReadOnly();
                this.InsertBeforeUniqueName = insertBeforeUniqueName;
                this.TargetAxis = targetAxis;
                this.TargetIsSingleSelect = targetIsSingleSelect;
            }
        }


        /// <summary>
        /// Returns no axes when the drop carried nothing. Otherwise the target axis is always
        /// refreshed. Named sets take precedence, so a drop mixing sets and hierarchies moves only
        /// the sets. The result is de-duplicated: moving one hierarchy from axis A to axis B
        /// collects B, then A, once each.
        /// </summary>
        public static IEnumerable<Axes> MoveObjects(MoveObjectsEventArgs e, DataEngine de, Report report)
        {
            //Ignore empty drops.
            if (e.HierarchyUniqueNames.Count == 0 && e.NamedSets.Count == 0)
            {
                return new Axes[0];
            }

            List<Axes> axesToRefresh = new List<Axes>();
            {
                axesToRefresh.Add(e.TargetAxis);
                Axis targetAxis = report.Axes[e.TargetAxis];

                if (e.NamedSets.Any())
                {
                    MoveSets(e, de, report, axesToRefresh, targetAxis);
                }
                else
                {
                    MoveHierarchies(e, de, report, axesToRefresh, targetAxis);
                }
            }

            return axesToRefresh.Distinct();
        }

        /// <summary>
        /// The target's member sets and MDX override are cleared for every target, Filters
        /// included; only a non-Filters target also removes, from other non-Filters axes, member
        /// selections that conflict with the dropped hierarchies.
        /// </summary>
        private static void MoveHierarchies(MoveObjectsEventArgs e, DataEngine de, Report report, List<Axes> axesToRefresh, Axis targetAxis)
        {
            //Clear any MemberSet/MemberSelections from the target.
            targetAxis.MemberSets.Clear();
            targetAxis.MdxOverride = null;
            if (targetAxis.ID != Axes.Filters)
            {
                foreach (Axis headerOrSortAxis in report.Axes.Where(a => a != targetAxis && a.ID != Axes.Filters))
                {
                    foreach (var mset in headerOrSortAxis.MemberSets)
                    {
                        if (mset.MemberSelections.RemoveAll(ms => MemberSelectionIncompatible(ms, de, report.Connection, e.HierarchyUniqueNames)) > 0)
                        {
                            axesToRefresh.Add(headerOrSortAxis.ID);
                        }
                    }
                }
            }

            // A single-select target holds one hierarchy, so only the first dropped name is used
            // and the two axes swap. The source axis and the target's current first dimension are
            // captured before the first MoveHierarchy empties the target, and that dimension is
            // then sent to where the dropped one came from; if the target was empty it is null and
            // the second call does nothing. HierarchyUniqueNames is non-empty here because
            // MoveObjects reaches this method only for a non-empty drop without named sets.
            if (e.TargetIsSingleSelect)
            {
                Dimension dimensionToInsert = report.FindDimension(e.HierarchyUniqueNames[0]);
                Axes sourceAxis = dimensionToInsert.Dimensions.Axis.ID;
                Dimension dimensionToMove = report.Axes[e.TargetAxis].Dimensions.FirstOrDefault();

                MoveHierarchy(report, axesToRefresh, dimensionToInsert, e.TargetAxis, e.TargetIsSingleSelect, e.InsertBeforeUniqueName);
                MoveHierarchy(report, axesToRefresh, dimensionToMove, sourceAxis, false, null);
            }
            else
            {
                foreach (string hierarchyToMove in e.HierarchyUniqueNames)
                {
                    MoveHierarchy(report, axesToRefresh, report.FindDimension(hierarchyToMove), e.TargetAxis, e.TargetIsSingleSelect, e.InsertBeforeUniqueName);
                }
            }
        }

        /// <summary>
        /// Null dimensions are ignored. For a single-select, non-Filters target, every dimension
        /// already there is first moved to Filters and the insert point is discarded, since nothing
        /// remains to insert before; the loop ends only if each Move takes the dimension out of
        /// this collection. The dimension's current axis is recorded before the move, so its old
        /// location is refreshed too.
        /// </summary>
        private static void MoveHierarchy(Report report, List<Axes> axesToRefresh, Dimension hierarchyToMove, Axes targetAxis, bool targetAxisIsSingleSelect, string insertBeforeUniqueName)
        {
            if (hierarchyToMove == null)
            {
                return;
            }

            if (targetAxisIsSingleSelect && targetAxis != Axes.Filters)
            {
                DimensionCollection dims = report.Axes[targetAxis].Dimensions;
                while (dims.Any())
                {
                    dims.First().Move(Axes.Filters);
                }
                insertBeforeUniqueName = null;
            }

            axesToRefresh.Add(hierarchyToMove.Dimensions.Axis.ID);
            hierarchyToMove.Move(targetAxis, insertBeforeUniqueName);
        }

        private static bool MemberSelectionIncompatible(MemberSelection ms, DataEngine de, Data.Connection conn, IEnumerable<string> referencedDims)
        {
            return AxisViewModel.MemberSelectionIncompatible(ms, de, conn, referencedDims);
        }

        /// <summary>
        /// Dropped named sets replace the target's content. Every dimension used by any dropped set
        /// is gathered once. When the target is not Filters, other non-Filters axes give those
        /// dimensions up to Filters. On every other non-Filters axis, conflicting member selections
        /// are removed and member sets left empty are dropped.
        /// </summary>
        private static void MoveSets(MoveObjectsEventArgs e, DataEngine de, Report report, List<Axes> axesToRefresh, Axis targetAxis)
        {
            //Remove any sets that reference dimensions we're about to drop.
            //Remove our dimensions from anywhere else on the report.
            string[] referencedDims = e.NamedSets.SelectMany(ns => ns.UsedDimensionsForNamedSet).Distinct().ToArray();
            foreach (var headerOrSortAxis in report.Axes.Where(a => a != targetAxis && a.ID != Axes.Filters))
            {
                if (e.TargetAxis != Axes.Filters)
                {
                    // Walking backwards keeps the indices still to be visited valid if Move
                    // removes the dimension from this axis.
                    for (int i = headerOrSortAxis.Dimensions.Count - 1; i >= 0; --i)
                    {
                        if (referencedDims.Contains(headerOrSortAxis.Dimensions[i].UniqueName))
                        {
                            headerOrSortAxis.Dimensions[i].Move(Axes.Filters);
                            axesToRefresh.Add(headerOrSortAxis.ID);
                            axesToRefresh.Add(Axes.Filters);
                        }
                    }
                }

                foreach (var mset in headerOrSortAxis.MemberSets)
                {
                    if (mset.MemberSelections.RemoveAll(ms => MemberSelectionIncompatible(ms, de, report.Connection, referencedDims)) > 0)
                    {
                        axesToRefresh.Add(headerOrSortAxis.ID);
                    }
                }

                headerOrSortAxis.MemberSets.RemoveAll(mset => mset.IsEmpty);
            }

            // When the target is Filters, nothing on it changes. Otherwise all its dimensions go
            // to Filters, its override and member sets are reset, and one new member set holds
            // only the last dropped set: dropping sets A then B leaves just B on the axis.
            if (e.TargetAxis != Axes.Filters)
            {
                //Clear any existing hierarchies.
                for (int i = targetAxis.Dimensions.Count - 1; i >= 0; --i)
                {
                    targetAxis.Dimensions[i].Move(Axes.Filters);
                    axesToRefresh.Add(Axes.Filters);
                }

                //Reset MdxOverride and clear the target's member sets
                targetAxis.MdxOverride = null;
                targetAxis.MemberSets.Clear();

                MemberSet ms = new MemberSet();
                targetAxis.MemberSets.Add(ms);

                DragDropOlapNode lastset = e.NamedSets.LastOrDefault();
                if (lastset != null)
                {
                    ms.MemberSelections.Add(new MemberSelection(new NamedSet
                    {
                        UniqueName = lastset.UniqueName,
                        Caption = lastset.Caption
                    }));
                }
            }
        }
        #endregion
    }
}
