using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ReportDefinition
{
	/// <summary>
	/// Provides the Report components for the left window
	/// </summary>
	public class AxisViewModel : ViewModelBase
    {

        #region Fields

        #region Private Fields

        private bool _isConnectedToReportObject = true;
		private bool _updatingChildren = false;
		private OlapNodeViewModel _selectedItem;
		private bool? _isSingleSelect;
		private bool _isDragHover;

		#endregion

		#endregion

		#region Properties

		//###########################################################################
		/// <summary>
		/// Gets the underlying Axis object that stores data about the object
		/// </summary>
		public Axis Axis { get; private set; }

		/// <summary>
		/// Gets the underlying connection object that stores details about the cube
		/// </summary>
		public Connection Connection { get; private set; }

		/// <summary>
		/// Gets the underlying Report object that stores data about the object
		/// </summary>
		public Report Report { get; private set; }

		/// <summary>
		/// Gets or sets whether this axis can be dragged away
		/// </summary>
		public bool AllowDrag { get; set; } = true;

		/// <summary>
		/// Gets or sets whether items can be dropped on this axis
		/// </summary>
		public bool AllowDrop { get; set; } = true;

		/// <summary>
		/// Gets the Tree View object whcih manages the tree nodes
		/// </summary>
		protected AxisTree TreeBuilder { get; set; } = null;

		/// <summary>
		/// Gets some underlying options to display items in the axis
		/// </summary>
		public OlapNodeOptions Options => TreeBuilder.Options;

		public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated;

		protected void OnOptionsUpdated(OlapNodeOptions options)
		{
			OptionsUpdated?.Invoke(this, new EventArgs<OlapNodeOptions>(options));
		}

		//###########################################################################
		#region Children
		
		private ObservableCollection<OlapNodeViewModel> _children = new ObservableCollection<OlapNodeViewModel>();
		
		#endregion

		//###########################################################################
		#region Selection Properties

		/// <summary>
		/// allowMultiSelect is taken as given: the axis tree lets the view select as it will, and a list
		/// that drags several nodes at once says so through its own AllowMultiselect.
		/// </summary>
		public AxisViewModel(ApplicationContext ctx, Axis axis, Report rep , bool showNamedSets = false, bool allowMultiSelect = false) : base(ctx)
		{
			// Set up the Report and the underlying objects
			Connection = rep.Connection;
			Report = rep;
			Axis = axis;

			// Set up the allow drag and drop flags
			AllowDrag = true;
			AllowDrop = true;

            // Build the tree View object
            TreeBuilder = new AxisTree(Context.Settings.LanguageID);
			TreeBuilder.Options.SortOrder = Context.Settings.SortDimensionsAlphabetically ? SortOrder.Alphabetical : SortOrder.CubeDefined;
			TreeBuilder.Options.DimensionDisplayStyle = Context.Settings.ShowDimensionsInFolders ? DimensionDisplayStyle.FolderDimensionHierarchy : DimensionDisplayStyle.DimensionFolderHierarchy;
			TreeBuilder.Options.MaxChildNodes = Context.Settings.MaxLevelMembers;
			TreeBuilder.Options.MeasuresShowAggregateColumns = Context.Settings.MeasuresShowAggregateColumns;
            TreeBuilder.Options.ShowNamedSetsInUnusedAxis = showNamedSets;

            // This runs inside the constructor, before any handler can subscribe, so
            // OptionsUpdated has no listeners at this point.
            OnOptionsUpdated(TreeBuilder.Options);
            TreeBuilder.SetOlapContext(DataEngine, Connection, Axis);

            // Build the tree in the object
            UpdateChildren();

            //set up command handlers
            EditAxisObject = new RelayCommand(_ => OnEditAxisObject());
        }

		/// <summary>
		/// This view lists loose dimensions and is not tied to a report axis. TreeBuilder and Axis
		/// stay null, so members that read them, such as Options, UpdateChildren and
		/// OnEditAxisObject, cannot be used here.
		/// </summary>
		public AxisViewModel(ApplicationContext ctx, IEnumerable<Dimension> dims, Report rep) : base(ctx)
		{
			// Set up the Report and the underlying objects
			Connection = rep.Connection;
			Report = rep;
            _isConnectedToReportObject = false;
			
			AllowDrag = true;
			AllowDrop = true;

			SetDimensions(dims);
		}

		internal void SetDimensions(IEnumerable<Dimension> dims)
		{
			Children.Clear();

			if (dims != null)
			{
				// The nodes show only hierarchy names, with no levels, members, named sets or
				// slicers below them.
				var opts = new OlapNodeOptions(Workbook.LangID)
				{
					HierarchiesShowLevels = false, 
					HierarchiesShowMembers = false, 
					HierarchiesShowNamedSets = false,
					HierarchiesShowSlicers = false
				};
				Children.AddRange(dims.Select(d => {
					var p = DataEngine.GetHierProps(Connection, d.UniqueName);
					var h = new HierarchyNode(DataEngine, Connection, p, opts);						
					return new OlapNodeViewModel(Context, h, null);
				}));
			}
		}

		public void UpdateChildren()
		{
			// The tree is rebuilt before the collection is cleared, so the view is emptied only
			// after new nodes are ready.
			TreeBuilder.UpdateTreeView();
			try
			{
				_updatingChildren = true;

				Children.Clear();             
                Children.AddRange(TreeBuilder.Nodes.Select(node => new OlapNodeViewModel(Context, node, null)));
            }
			finally
			{
				_updatingChildren = false;
			}

			// The old view models were replaced, so the selection is matched again by unique name
			// and becomes null if that node no longer exists.
			if (SelectedItem != null)
			{
				SelectedItem = Children.FirstOrDefault(c => c.UniqueName == SelectedItem.UniqueName);
			}
		}

        /// <summary>
        /// The objects contained within this axis
        /// </summary>
        public ObservableCollection<OlapNodeViewModel> Children
		{
			get => _children;
			set
			{
				if (_children != value)
				{
					_children = value;
					OnPropertyChanged(nameof(Children));
				}
			}
		}
		//###########################################################################

		#region Selection Properties
		/// <summary>
		/// Returns the model object the user is currently selecting
		/// </summary>
		public OlapNodeViewModel SelectedItem
		{
			get => _selectedItem;
			set
			{
				// We don't care about changes granular to the tree - we just want Hierarchy/Measures etc
				if (_updatingChildren) return;

				if (_selectedItem != value)
				{
					_selectedItem = value;
					OnPropertyChanged(nameof(SelectedItem));
					OnPropertyChanged(nameof(SelectedItemVisible));
				}
			}
		}
		#endregion

		#endregion

		#region Commands

		//###########################################################################
		/// <summary>
		/// Gets the command handler to edit the underlying Axis Object 
		/// </summary>
		public System.Windows.Input.ICommand EditAxisObject { get; }

		public void OnEditAxisObject()
		{
			//not allowed to modify the "unused" axis
			if (Axis.ID == Axes.Unused || SelectedItem == null)
				return;

			switch (SelectedItem.Type)
			{
				case OlapObjectType.TupleSet:               
					FormExtensions.ShowDialog<ITupleSetDesigner>(f => f.SetupForm(Report, Axis));					
					break;

				case OlapObjectType.TupleArray:
					FormExtensions.ShowDialog<ITupleArrayEditor>(f => f.SetContext(Axis));	
					break;

				case OlapObjectType.ReportAxis:				
					FormExtensions.ShowDialog<IReportAxisEditor>(f => f.SetupForm(Report, Axis));					
					break;
			}

		}
		//###########################################################################

		#endregion

		#region Selection Properties
		/// <summary>
		/// Gets or sets whether the current selection for this axis is visible or not
		/// </summary>
		public bool SelectedItemVisible
		{
			get => SelectedItem != null && SelectedItem.UnderlyingObjectIsVisible;
			set
			{
				if (SelectedItem == null) return;

				// The flag is also set on every axis dimension with the same unique name, so the
				// report model matches what the tree shows.
				SelectedItem.UnderlyingObjectIsVisible = value;
				var matches = Axis.Dimensions.Where(h => h.UniqueName == SelectedItem?.UniqueName);
				foreach (var i in matches) i.Visible = value;
				OnPropertyChanged(nameof(SelectedItemVisible));
			}
		}
		#endregion
		
		//###########################################################################
		/// <summary>
		/// Does this axis only allow a single selection
		/// </summary>
		public bool? IsSingleSelect
		{
			get { return _isSingleSelect; }
			set
			{
				if (_isSingleSelect != value)
				{
					_isSingleSelect = value;
					OnPropertyChanged(nameof(IsSingleSelect));
				}
			}
		}

		public bool IsDragHover
		{
			get { return _isDragHover; }
			set 
			{
				if (_isDragHover != value)
				{
					_isDragHover = value;
					OnPropertyChanged(nameof(IsDragHover));
				}
			}
		}

		public DragDropEffects GetDropEffects(IDataObject dataObject)
		{
			if (dataObject.GetDataPresent(typeof(DragDropOlapNode[])))
			{
				return DragDropEffects.Move;
			}
			return DragDropEffects.None;
		}

		public void DropData(IDataObject dataObject, object dataContext, object subContext)
		{
			var o = (DragDropOlapNode[])dataObject.GetData(typeof(DragDropOlapNode[]));
			if (o != null)
				Drop(o, dataContext, subContext);
		}

		public DragDropEffects GetDragEffects(object dataContext, object subContext)
		{
			if (subContext is OlapNodeViewModel)
				return DragDropEffects.All;

			return DragDropEffects.None;
		}

		public virtual object GetData(object dataContext, object subContext)
		{
			if (subContext is OlapNodeViewModel nodeViewModel)
			{
				// A node under the pointer wins over the current selection. With neither, an empty
				// array is returned, and DropData then passes it on, so Drop sees an empty array
				// rather than null.
				return new DragDropOlapNode[] { new DragDropOlapNode(nodeViewModel.NodeBuilder) };
			}
			else if (SelectedItem != null)
			{
				return new DragDropOlapNode[] { new DragDropOlapNode(SelectedItem.NodeBuilder) };
			}
			return Array.Empty<DragDropOlapNode>();
		}

		#region Drag / Drop Event Handlers

		private void Drop(DragDropOlapNode[] droppedNodes, object on, object onSub)
		{
			var onAxis = on as AxisViewModel;
			// Drop only requests the move through MoveObjectsRequired. The subscriber is expected
			// to call MoveObjects and refresh the axes it returns.
			if (droppedNodes == null || Connection == null || onAxis == null) return;

			var hierarchyUniqueNames = new List<string>();
			var namedSets = new List<DragDropOlapNode>();

			foreach (var o in droppedNodes)
			{
				switch (o.Type)
				{
					case OlapObjectType.Dimension:
						// A dimension dropped on its own is replaced by its default hierarchy, so
						// only hierarchies are ever moved.
						hierarchyUniqueNames.Add(DataEngine.GetDimProp(Connection, o.UniqueName, "XL3_DEFAULT_HIERARCHY"));
						break;
					case OlapObjectType.Hierarchy:
						hierarchyUniqueNames.Add(o.UniqueName);
						break;
					case OlapObjectType.NamedSet:
						namedSets.Add(o);
						break;
				}
			}

			string insertBeforeUniqueName = null;
			if (onSub is OlapNodeViewModel node)
			{
				switch (node.Type)
				{
					case OlapObjectType.Dimension:
						{
							//give me the hierarchy's unique name
							var measures = DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
							var mMeasuresDim = DataEngine.GetHierProp(Connection, measures, "DIMENSION_UNIQUE_NAME");
							if (node.UniqueName == mMeasuresDim)
							{
								insertBeforeUniqueName = measures;
							}
							break;
						}
					case OlapObjectType.Hierarchy:
					case OlapObjectType.NamedSet:
						insertBeforeUniqueName = node.UniqueName;
						break;
				}
			}

			// A view built from a list of dimensions has no TreeBuilder and no Axis, so drops on
			// it always go to the unused axis.
			Axes targetAxis = _isConnectedToReportObject ? TreeBuilder.Axis.ID : Axes.Unused;
			// Dropping a single hierarchy onto itself would change nothing, so no move is
			// requested.
			if (hierarchyUniqueNames.Count == 1 && hierarchyUniqueNames[0] == insertBeforeUniqueName)
				return;

			// The single-select rule comes from the drop target's axis, and a null value counts as
			// multi-select.
			var e = new MoveObjectsEventArgs(hierarchyUniqueNames, namedSets, insertBeforeUniqueName, targetAxis, onAxis.IsSingleSelect.GetValueOrDefault(false));
			OnMoveObjectsRequired(e);
		}

		public event EventHandler<MoveObjectsEventArgs> MoveObjectsRequired;

		protected void OnMoveObjectsRequired(MoveObjectsEventArgs e)
		{
			MoveObjectsRequired?.Invoke(this, e);
		}

		public class MoveObjectsEventArgs : EventArgs
		{
			public ReadOnlyCollection<string> HierarchyUniqueNames { get; private set; }

			public ReadOnlyCollection<DragDropOlapNode> NamedSets { get; private set; }

			public string InsertBeforeUniqueName { get; private set; }

			public Axes TargetAxis { get; private set; }

			public bool TargetIsSingleSelect { get; private set; }

			public MoveObjectsEventArgs(List<string> hierarchyUniqueNames, List<DragDropOlapNode> namedSets, string insertBeforeUniqueName, Axes targetAxis, bool targetIsSingleSelect)
			{
				HierarchyUniqueNames = hierarchyUniqueNames.AsReadOnly();
				NamedSets = namedSets.AsReadOnly();
				InsertBeforeUniqueName = insertBeforeUniqueName;
				TargetAxis = targetAxis;
				TargetIsSingleSelect = targetIsSingleSelect;
			}
		}

		public static IEnumerable<Axes> MoveObjects(MoveObjectsEventArgs e, DataEngine de, Report report)
		{
			// With nothing to move, no axis needs a refresh.
			if (e.HierarchyUniqueNames.Count == 0 && e.NamedSets.Count == 0)
				return Array.Empty<Axes>();

			var ids = new List<Axes> { e.TargetAxis };

			var targetAxis = report.Axes[e.TargetAxis];

			//when adding named sets, create one member set with the named sets
			if (e.NamedSets.Any())
				MoveSets(e, de, report, ids, targetAxis);
			else
				MoveHierarchies(e, de, report, ids, targetAxis);

			// An axis can be added to the list more than once, so repeats are removed. The target
			// axis is always in the result, even when nothing on it changed.
			return ids.Distinct();
		}

		/// <summary>
		/// For hierarchies, remove other hierarchies which would conflict with the incoming one(s) and put them into the unused axis.
		/// </summary>
		/// <param name="e"></param>
		/// <param name="report"></param>
		/// <param name="axesToRefresh"></param>
		/// <param name="targetAxis"></param>
		private static void MoveHierarchies(MoveObjectsEventArgs e, DataEngine de, Report report, List<Axes> axesToRefresh, Axis targetAxis)
		{
			//when dragging a hierarchy, just clear the place we're dragging to and move the hierarchy to that axis
			targetAxis.MemberSets.Clear();
			targetAxis.MdxOverride = null;

			// The unused axis takes hierarchies without clearing conflicting selections elsewhere.
			if (targetAxis.ID != Axes.Unused)
			{
				//find any axis which has a hierarchy which refers to the hierarchy we're moving (eg a different type of measures), and clear it out
				var us = report.Axes.Where(a => a != targetAxis && a.ID != Axes.Unused);

				foreach (var u in us)
				{
					foreach (var m in u.MemberSets)
					{
						// Named set selections on other axes that use a moved hierarchy are
						// removed, and each axis that lost one is marked for refresh.
						if (m.MemberSelections.RemoveAll(ms => MemberSelectionIncompatible(ms,de, report.Connection, e.HierarchyUniqueNames)) > 0)
						{
							axesToRefresh.Add(u.ID);
						}
					}               
				}
			}

			if (e.TargetIsSingleSelect)
			{
				//get the hierarchy being dragged and remove it from the target axis
				var hierarchyToMove = report.FindDimension(e.HierarchyUniqueNames[0]);
				// The source axis is read before anything moves, so the hierarchy being replaced
				// can be sent back to where the dragged one came from, which swaps the two.
				var oldAxis = hierarchyToMove.Dimensions.Axis.ID;
				var hierarchyWeAreReplacing = report.Axes[e.TargetAxis].Dimensions.FirstOrDefault();

				//remove anything from the target axis
				MoveHierarchy(report, axesToRefresh, hierarchyToMove, e.TargetAxis, e.TargetIsSingleSelect, e.InsertBeforeUniqueName);
				// This runs after the first move has already cleared the target axis, so the
				// replaced hierarchy is read before that call and then moved to the old axis.
				MoveHierarchy(report, axesToRefresh, hierarchyWeAreReplacing, oldAxis, false);
			}
			else
			{
				foreach (var u in e.HierarchyUniqueNames)
				{
					MoveHierarchy(report, axesToRefresh, report.FindDimension(u), e.TargetAxis, e.TargetIsSingleSelect, e.InsertBeforeUniqueName);
				}
			}
		}

		//-------------------------------------------------------------------
		/// <summary>
		///	Helper function to move a hierarchy into the target axis
		/// </summary>
		/// <param name="report"></param>
		/// <param name="axesToRefresh"></param>
		/// <param name="hierarchyToMove"></param>
		/// <param name="targetAxis"></param>
		/// <param name="targetAxisIsSingleSelect"></param>
		/// <param name="insertBeforeUniqueName"></param>
		private static void MoveHierarchy(Report report, List<Axes> axesToRefresh, Dimension hierarchyToMove, Axes targetAxis, bool targetAxisIsSingleSelect, string insertBeforeUniqueName = null)
		{
			if (hierarchyToMove == null)
				return;

			// A single select axis holds one hierarchy, so everything already on it goes to the
			// unused axis and the incoming hierarchy is appended, with any insert position
			// dropped.
			if (targetAxisIsSingleSelect && targetAxis != Axes.Unused)
			{
				//move everything currently on the target axis to the unused axis
				var targetAxisDimensions = report.Axes[targetAxis].Dimensions;
				// Each Move to the unused axis takes the hierarchy out of this collection, so the
				// loop takes the first item again until none are left, rather than walking an
				// index that would shift.
				while (targetAxisDimensions.Any())
				{
					//take the first result each time
					targetAxisDimensions.First().Move(Axes.Unused);
				}

				//append it to the end of the target axis
				insertBeforeUniqueName = null;
			}

			//refresh the axis objects we have changed
			axesToRefresh.Add(hierarchyToMove.Dimensions.Axis.ID);

			//move the hierarchy to the new axis
			hierarchyToMove.Move(targetAxis, insertBeforeUniqueName);
		}

		internal static bool MemberSelectionIncompatible(MemberSelection ms, DataEngine de, Connection conn, IEnumerable<string> referencedDims)
		{
			// Only named set selections are checked. A selection of any other kind never counts as
			// incompatible.
			if (ms.Item is NamedSet ns)
			{
				// A named set conflicts when its DIMENSIONS property contains any of the given
				// names. This is a substring check on the returned value, not a comparison against
				// a list.
				var ds = de.GetNamedSetProp(conn, ns.UniqueName, "DIMENSIONS");
				foreach (var d in referencedDims)
				{
					if (ds.Contains(d))
					{
						return true;
					}
				}
			}
			return false;
		}

		private static void MoveSets(MoveObjectsEventArgs e, DataEngine de, Report report, List<Axes> axesToRefresh, Axis targetAxis)
		{
			// A hierarchy that any dropped named set uses cannot stay on another axis, so the
			// union of those dimensions is collected once with duplicates removed.
			string[] referencedDims = e.NamedSets.SelectMany(ns => ns.UsedDimensionsForNamedSet).Distinct().ToArray();
			foreach (var u in report.Axes.Where(a => a != targetAxis && a.ID != Axes.Unused))
			{
				if (e.TargetAxis != Axes.Unused)
				{
					// The loop walks backwards because Move takes the hierarchy out of this axis's
					// list, and a forward index would skip the item that slides into the freed
					// slot.
					for(int i = u.Dimensions.Count - 1; i >= 0; --i)
					{
						if (referencedDims.Contains(u.Dimensions[i].UniqueName))
						{
							u.Dimensions[i].Move(Axes.Unused);
							axesToRefresh.Add(u.ID);
							axesToRefresh.Add(Axes.Unused);
						}
					}
				}
				foreach (var mset in u.MemberSets)
				{
					if(mset.MemberSelections.RemoveAll(ms =>
					{
						return MemberSelectionIncompatible(ms, de, report.Connection, referencedDims);
					}) > 0)
					{
						axesToRefresh.Add(u.ID);
					}
				}
				// Once incompatible selections are removed, member sets left empty are dropped
				// from the axis.
				u.MemberSets.RemoveAll(mset => mset.IsEmpty);
			}

			if(e.TargetAxis != Axes.Unused)
			{
				// The loop walks backwards for the same reason: each Move shrinks this list while
				// it is being walked.
				for (int i = targetAxis.Dimensions.Count - 1; i >= 0; --i)
				{
					targetAxis.Dimensions[i].Move(Axes.Unused);
					axesToRefresh.Add(Axes.Unused);
				}
				targetAxis.MdxOverride = null;
				targetAxis.MemberSets.Clear();
				var memberSet = new MemberSet();
				targetAxis.MemberSets.Add(memberSet);
				// Only the last dropped named set is put into the new member set. The others only
				// widen the set of dimensions cleared from the other axes.
				var namedSet = e.NamedSets.LastOrDefault();
				if (namedSet != null)
				{
					memberSet.MemberSelections.Add(
						new MemberSelection(new NamedSet { UniqueName = namedSet.UniqueName, Caption = namedSet.Caption })
						);
				}
			}
		}
		#endregion
		#endregion
	}
}
