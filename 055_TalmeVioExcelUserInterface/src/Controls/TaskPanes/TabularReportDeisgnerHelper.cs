/*
 * Keeps the report's where and select column collections in step with two flow controls, and opens
 * one editor at a time for the clicked column. SetupControls must run once first, since it stores
 * the controls and wires their drop and move events. InitControls then binds a report and rebuilds
 * both flows from it, and ClearControls unbinds it. Each change to a flow is made to the matching
 * report collection in the same order and ends in ColumnMoved. _selectedItem is the one
 * highlighted item whose editor is showing.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.UserInterface.Controls.Tabular;
using TalmeVio.View.Tabular;
using Column = TalmeVio.Data.TabularDefinition.Column;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
	/// <summary>
	/// Runs the tabular report designer's controls: objects dragged from the metadata tree into
	/// the where or select list become report columns, items can be reordered and deleted, and a
	/// clicked item opens its editor (member picker, hierarchy member picker, drill level picker or
	/// measure settings). Every change is made on the report given to InitControls.
	/// </summary>
	public class TabularReportDeisgnerHelper
	{
		private TabularMetadataTree _tree;
		private TabularColumnsFlowControl _whereCols;
		private TabularColumnsFlowControl _selectCols;
		private TabularMemberPicker _memberPicker;
		private TabularMemberTreeViewPicker _memberTreeViewPicker;
		private TabularHierarchyLevelPicker _levelPicker;
		private TabularMeasureConfigurer _measureConfigurer;
		private Label _editorCaption;
		private Workbook _workbook;
		private TabularReport _report;
		/// <summary>
		/// The highlighted item whose editor is open; null when none is, and replaced whenever
		/// ShowEditor runs.
		/// </summary>
		private TabularColumnsFlowItem _selectedItem;

		public TabularReportDeisgnerHelper(WorkbookSet workbookSet)
		{
			WorkbookSet = workbookSet;
		}

		public WorkbookSet WorkbookSet { get; set; }

		/// <summary>Raised when a column has been moved, added or removed.</summary>
		public event EventHandler ColumnMoved;

		private DataEngine DataEngine => WorkbookSet.DataEngine;
		/// <summary>
		/// Reads _report, so it is usable only after InitControls and before ClearControls.
		/// </summary>
		private Connection Connection => _report.Connection;

		public void SetupControls(TabularMetadataTree tree, TabularColumnsFlowControl whereCols, TabularColumnsFlowControl selectCols,
			TabularMemberPicker memberPicker, TabularMemberTreeViewPicker memberTreeViewPicker, TabularHierarchyLevelPicker levelPicker,
			TabularMeasureConfigurer measureConfigurer, Label editorCaption)
		{
			_tree = tree;
			_whereCols = whereCols;
			_selectCols = selectCols;
			_memberPicker = memberPicker;
			_memberTreeViewPicker = memberTreeViewPicker;
			_levelPicker = levelPicker;
			_measureConfigurer = measureConfigurer;
			_editorCaption = editorCaption;

			_tree.AllowDragTableColumn = _tree.AllowDragMeasure = _tree.AllowDragHierarchy = _tree.AllowDragLevel = true;
			// Measures give values, so they can only be selected, not filtered on.
			_whereCols.AllowDropMeasure = _whereCols.AllowDropColumnAggregation = _whereCols.AllowDropMetric = false;

			foreach (var flow in new[] { _whereCols, _selectCols })
			{
				var target = flow;
				// Each handler is bound to its own flow, so a drop or move changes only that
				// list's collection.
				target.ItemsDropped += (s, e) => AddDroppedColumns(target);
				target.ColumnMoved += (s, e) => { SyncColumnOrder(target); OnColumnMoved(); };
			}
			ShowEditor(null);
		}

		public void InitControls(Workbook workbook, TabularReport report)
		{
			_workbook = workbook;
			_report = report;
			// _report must already be set here, because Connection reads it for every Init below.
			_tree.Init(WorkbookSet, Connection);
			_memberPicker.Init(WorkbookSet, workbook, Connection);
			_memberTreeViewPicker.Init(WorkbookSet, workbook, report);
			_levelPicker.Init(WorkbookSet, workbook, Connection);
			_measureConfigurer.Init(WorkbookSet);
			FillFlow(_whereCols, report.WhereColumns);
			FillFlow(_selectCols, report.SelectColumns);
			ShowEditor(null);
		}

		public void ClearControls()
		{
			_report = null;
			_tree?.Nodes.Clear();
			_whereCols?.Clear();
			_selectCols?.Clear();
			_memberPicker?.Clear();
			_memberTreeViewPicker?.Clear();
			_measureConfigurer?.Clear();
			_levelPicker?.Clear();
			ShowEditor(null);
		}

		/// <summary>
		/// Any flow other than the where list maps to the select columns.
		/// </summary>
		private ColumnCollection CollectionOf(TabularColumnsFlowControl flow) => flow == _whereCols ? _report.WhereColumns : _report.SelectColumns;

		private void FillFlow(TabularColumnsFlowControl flow, ColumnCollection columns)
		{
			flow.Clear();
			foreach (Column col in columns)
				Hook(flow.AddColumn(DataEngine, Connection, col), flow);
		}

		private void Hook(TabularColumnsFlowItem item, TabularColumnsFlowControl flow)
		{
			// AddColumn can give null; such a column stays in the report but gets no click or
			// delete handling.
			if (item == null)
				return;
			item.Click += (s, e) => ShowEditor(item);
			item.Deleted += (s, e) =>
			{
				// The column leaves the report before the control leaves the flow, and the editor
				// is closed before disposal so it never shows a disposed item.
				CollectionOf(flow).Remove(item.Column);
				flow.Controls.Remove(item);
				if (_selectedItem == item)
					ShowEditor(null);
				item.Dispose();
				OnColumnMoved();
			};
		}

		/// <summary>Makes a report column of a metadata object; null for objects that cannot be one.</summary>
		private Column CreateColumn(IControl ctrl)
		{
			switch (ctrl)
			{
				// The first matching case wins, so an object that is both a level and a hierarchy
				// becomes a level column.
				case ILevel lvl: return DataEngine.InitTableLevelColumn(Connection, lvl.TableName, lvl.HierarchyName, lvl.LevelName);
				case IHierarchy hier: return DataEngine.InitTableHierarchyColumn(Connection, hier.TableName, hier.HierarchyName);
				case IMeasure m: return DataEngine.InitTableColumn(Connection, m.TableName, m.ColumnName);
				case ITableColumn c: return DataEngine.InitTableColumn(Connection, c.TableName, c.ColumnName);
				default: return null;
			}
		}

		private void AddDroppedColumns(TabularColumnsFlowControl flow)
		{
			if (_report == null)
				return;
			ColumnCollection columns = CollectionOf(flow);
			foreach (IControl ctrl in flow.DroppedControls)
			{
				Column col = CreateColumn(ctrl);
				if (col == null)
					continue;
				// Example: select columns A, B, C with the drop before B's item give index 1, so X
				// lands as A, X, B, C; a second dropped Y then finds B at 2, giving A, X, Y, B, C.
				// With no DropBefore, or one whose column is missing (-1), the column is appended.
				int index = flow.DropBefore == null ? columns.Count : columns.IndexOf(flow.DropBefore.Column);
				columns.Insert(index < 0 ? columns.Count : index, col);
				TabularColumnsFlowItem item = flow.AddColumn(DataEngine, Connection, col);
				if (flow.DropBefore != null)
					flow.Controls.SetChildIndex(item, flow.Controls.GetChildIndex(flow.DropBefore));
				Hook(item, flow);
			}
			// Raised once per drop, even if no dropped object made a column.
			OnColumnMoved();
		}

		/// <summary>Puts the report's columns in the order of the flow's items.</summary>
		private void SyncColumnOrder(TabularColumnsFlowControl flow)
		{
			ColumnCollection columns = CollectionOf(flow);
			// After a drag the flow's item order is the truth, and the collection is rebuilt from
			// it.
			var ordered = flow.Items.Select(i => i.Column).ToList();
			columns.Clear();
			foreach (Column col in ordered)
				columns.Add(col);
		}

		/// <summary>Shows the editor for the item's column and hides the others; null hides them all.</summary>
		private void ShowEditor(TabularColumnsFlowItem item)
		{
			_selectedItem?.Unhighlight();
			_selectedItem = item;
			Column col = item?.Column;
			bool inWhere = item != null && item.Parent == _whereCols;

			// A hierarchy column gets the member tree picker in the where list and the level
			// picker in the select list; other member columns get the member picker, measures the
			// configurer, and null hides all four.
			_memberTreeViewPicker.Visible = col is HierarchyColumn && inWhere;
			_levelPicker.Visible = col is HierarchyColumn && !inWhere;
			_memberPicker.Visible = col is MemberColumn && !(col is HierarchyColumn);
			_measureConfigurer.Visible = col is MeasureColumn;
			if (_editorCaption != null)
				_editorCaption.Text = item?.Caption ?? string.Empty;
			if (item == null)
				return;

			item.Highlight();
			if (col is HierarchyColumn hier)
			{
				if (inWhere)
					_memberTreeViewPicker.SetColumn(hier);
				else
					_levelPicker.SetColumn(hier);
			}
			else if (col is MemberColumn member)
				_memberPicker.SetColumn(member);
			else if (col is MeasureColumn measure)
				_measureConfigurer.SetColumn(Connection, measure);
		}

		private void OnColumnMoved()
		{
			ColumnMoved?.Invoke(this, EventArgs.Empty);
		}
	}
}
