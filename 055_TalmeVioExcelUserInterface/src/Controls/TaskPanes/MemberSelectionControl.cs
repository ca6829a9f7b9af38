using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
	/// <summary>
	/// Picks the member selections of one hierarchy: the member tree (with the range and slicer
	/// pickers) on one side, the hierarchy's selections on the other. Double-clicking members or
	/// dragging them across adds them; every change to the selections raises
	/// MemberSelectionChanged.
	/// </summary>
	public class MemberSelectionControl : UserControl
	{
		private readonly SplitContainer _split = new SplitContainer { Dock = DockStyle.Fill };
		private readonly MemberTreeWithRangeSelector _tree = new MemberTreeWithRangeSelector { Dock = DockStyle.Fill };
		private readonly SelectedMembersControl _selections = new SelectedMembersControl
		{
			Dock = DockStyle.Fill, AllowDrop = true, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.TopDown,
		};
		private Dimension _hierarchy;
		private bool _showSelectionsHorizontally;
		private bool _hideExcelRangeSelection;

		public MemberSelectionControl()
		{
			_split.Panel1.Controls.Add(_tree);
			_split.Panel2.Controls.Add(_selections);
			Controls.Add(_split);
			_tree.DoubleClick += (s, e) => AddNodes(_tree.MemberTreeView.SelectedNodes.OfType<OlapTreeNode>().ToArray());
			_tree.CustomSelection += (s, e) => AddSelection(new MemberSelection(e.Item));
			_selections.ControlAdded += (s, e) =>
			{
				if (e.Control is SelectedMemberControl item)
				{
					item.MemberSelectionChanged += (s2, e2) => OnMemberSelectionChanged();
					item.MemberSelectionDeleted += (s2, e2) => OnMemberSelectionChanged();
				}
			};
			_selections.DragDrop += (s, e) => OnMemberSelectionChanged();
		}

		/// <summary>Raised when a selection is added, changed or removed.</summary>
		public event EventHandler MemberSelectionChanged;

		public bool AllowMicroCharts
		{
			get => _selections.AllowMicroCharts;
			set => _selections.AllowMicroCharts = value;
		}

		/// <summary>Hides the Excel range picker under the tree.</summary>
		public bool HideExcelRangeSelection
		{
			get => _hideExcelRangeSelection;
			set { _hideExcelRangeSelection = value; UpdatePickers(); }
		}

		public bool HideSlicerSelection
		{
			get => _tree.HideSlicerSelector;
			set { _tree.HideSlicerSelector = value; UpdatePickers(); }
		}

		/// <summary>The picker panel under the tree holds both pickers, so it goes only when both are hidden.</summary>
		private void UpdatePickers()
		{
			_tree.HideCustomMemberSelectionPickers = _hideExcelRangeSelection && _tree.HideSlicerSelector;
		}

		/// <summary>Shows the hierarchy's levels as well as its members in the tree.</summary>
		public bool ShowLevelsInMemberList
		{
			get => _tree.ShowLevels;
			set => _tree.ShowLevels = value;
		}

		/// <summary>Puts the selections beside the tree instead of under it.</summary>
		public bool ShowSelectionsHorizontally
		{
			get => _showSelectionsHorizontally;
			set
			{
				_showSelectionsHorizontally = value;
				_split.Orientation = value ? Orientation.Vertical : Orientation.Horizontal;
			}
		}

		/// <summary>Edits the hierarchy's member selections.</summary>
		public void SetContext(WorkbookSet workbookSet, Workbook workbook, Connection connection, Dimension hierarchy)
		{
			_hierarchy = hierarchy;
			if (hierarchy == null)
			{
				Clear();
				return;
			}
			_tree.InitMemberList(workbookSet, workbook, connection, hierarchy, null);
			_selections.InitSelectedMembers(workbookSet, workbook, connection, hierarchy, hierarchy.MemberSelections);
			Enabled = true;
		}

		public void Clear()
		{
			_hierarchy = null;
			_tree.Clear();
			_selections.Controls.Clear();
			Enabled = false;
		}

		private void AddNodes(OlapTreeNode[] nodes)
		{
			if (_hierarchy == null || nodes.Length == 0)
				return;
			_selections.AddItems(nodes);
			OnMemberSelectionChanged();
		}

		private void AddSelection(MemberSelection selection)
		{
			if (_hierarchy == null)
				return;
			_hierarchy.MemberSelections.Add(selection);
			_selections.UpdateSelectedMembers(selection);
			OnMemberSelectionChanged();
		}

		private void OnMemberSelectionChanged()
		{
			MemberSelectionChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
