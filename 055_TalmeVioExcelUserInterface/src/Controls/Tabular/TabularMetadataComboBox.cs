using System;
using System.Windows.Forms;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.View.Tabular;

using DataType = TalmeVio.Data.DataTypes;
using DataColumn = TalmeVio.Data.Properties.Column;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	/// <summary>
	/// A combo box whose drop-down is a TabularMetadataTree. Items holds at most one entry, the
	/// current selection.
	/// </summary>
	public class TabularMetadataComboBox : ContainerComboBox
	{
		private WorkbookSet _wbs;
		private Connection _conn;

		/// <summary>
		/// Must run before the tree is filled, because SetSelectedItem uses _wbs and _conn.
		/// </summary>
		private void InitVars(WorkbookSet wbs, Connection conn)
		{
			_wbs = wbs;
			_conn = conn;
		}

		// Populates the tree view using the current connection, with every table to start with
		internal void Init(WorkbookSet wbs, Connection conn)
		{
			InitVars(wbs, conn);
			TreeView.Init(wbs, conn);
		}

		// Populates the tree view using the current connection, with every table to start with
		internal void Init(WorkbookSet wbs, Connection conn, TabularMetadataTree.InitProps props)
		{
			InitVars(wbs, conn);
			TreeView.Init(wbs, conn, props);
		}

		// Populates the tree view using the current connection, with a specific table to start with
		internal void Init(WorkbookSet wbs, Connection conn, string tableName)
		{
			InitVars(wbs, conn);
			TreeView.Init(wbs, conn, tableName);
		}

		// Populates the tree view using the current connection, with a specific table to start with
		internal void Init(WorkbookSet wbs, Connection conn, string tableName,
			TabularMetadataTree.InitProps props)
		{
			InitVars(wbs, conn);
			TreeView.Init(wbs, conn, tableName, props);
		}

		internal void InitWithDateKeyColumns(WorkbookSet wbs, Connection conn)
		{
			InitVars(wbs, conn);
			TreeView.InitWithDateKeyColumns(wbs, conn);
		}

		internal void InitWithColumnsOfType(WorkbookSet wbs, Connection conn, DataType dataType)
		{
			InitVars(wbs, conn);
			TreeView.InitWithColumnsOfType(wbs, conn, dataType);
		}

		/// <summary>
		/// Null if the contained control is not a tree; the ! uses assume it was created by
		/// CreateContainedControl.
		/// </summary>
		protected TabularMetadataTree? TreeView => ContainedControl as TabularMetadataTree;

		internal bool IsTreeViewEmpty => TreeView!.IsEmpty;

		protected override Control CreateContainedControl()
		{
			TabularMetadataTree treeView = new TabularMetadataTree();
			// Dragging is turned off because the tree serves only as a picker.
			treeView.AllowDragTable = treeView.AllowDragTableColumn = treeView.AllowDragMeasureGroup
				= treeView.AllowDragMember = treeView.AllowDragMeasure = false;
			treeView.BorderStyle = BorderStyle.None;
			treeView.SelectedNodeChanged += UpdateValue;
			return treeView;
		}


		private void UpdateValue(object? sender, EventArgs e)
		{
			TabularMetadataTree tmt = (TabularMetadataTree)sender!;
			// Subscribers can veto the new node before the combo's value changes; Cancel starts
			// false.
			TreeViewCancelEventArgs tcea = new TreeViewCancelEventArgs(tmt.SelectedNode as TreeNode, false,
				TreeViewAction.Unknown);
			OnBeforeSelectionChange(tcea);
			if (tcea.Cancel)
			{
				// They're cancelling the action, so don't do it
				return;
			}
			// The item is set and the drop-down closed before notifying, so handlers read the new
			// value.
			SetSelectedItem(tmt.SelectedNode);
			HideDropDown();
			OnSelectedItemChanged(EventArgs.Empty);
		}

		/// <summary>
		/// Clears first so only the chosen item remains. When no item object is produced, the combo
		/// is left empty with no selection. This path raises neither BeforeSelectionChange nor
		/// SelectedItemChanged.
		/// </summary>
		internal void SetSelectedItem(IControl? ctrl)
		{
			Items.Clear();
			IControl? o = UIInterfaceHelper.CreateControlObjectItem(_wbs.DataEngine, _conn, ctrl);
			if (o != null)
			{
				Items.Add(o);
				SelectedIndex = 0;
			}
		}

		internal void SetSelectedTable(string tableName)
		{
			SetSelectedItem(TreeView!.FindTable(tableName));
		}

		internal void SetSelectedColumn(string daxName)
		{
			SetSelectedItem(TreeView!.FindColumn(daxName));
		}

		public event TreeViewCancelEventHandler? BeforeSelectionChange;

		protected virtual void OnBeforeSelectionChange(TreeViewCancelEventArgs e)
		{
			BeforeSelectionChange?.Invoke(this, e);
		}
	}
}
