/*
 * Edits a table's column display settings. SetContext copies the enabled flag and the visible
 * columns from the table's ColumnOrderInfo into a checkbox and a flow container. The buttons and
 * the checkbox change only those controls, and TryApplyChanges writes their state back to the
 * table. The column list and the button panel stay enabled only while the checkbox is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls.Table
{
	public partial class ColumnOrderControl : UserControl
	{
		private TalmeVio.Model.Table _table;

		public ColumnOrderControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Must run before the other methods, because they read _table.
		/// </summary>
		public void SetContext(TalmeVio.Model.Table table)
		{
			_table = table;

			_enabledCheckbox.Checked = _table.ColumnOrderInfo.Enabled;

			_columnOrderFlowContainer.SetContext(_table.QueryColumns, _table.ColumnOrderInfo.VisibleColumns);

			UpdateColumnOrderEnabledness();
		}

		public Boolean TryApplyChanges()
		{
			var columns = _columnOrderFlowContainer.GetVisibleColumns().ToArray();
			// An empty visible list is rejected only when ordering is enabled. On rejection a
			// message is shown, false is returned and the table is left unchanged.
			if (_enabledCheckbox.Checked && columns.Length == 0)
			{
				MessageBox.Show(TextResources.GetString("tabularNoVisibleColumnsError"));
				return false;
			}

			// The saved list is replaced, not merged.
			_table.ColumnOrderInfo.VisibleColumns.Clear();
			_table.ColumnOrderInfo.VisibleColumns.AddRange(_columnOrderFlowContainer.GetVisibleColumns());
			_table.ColumnOrderInfo.Enabled = _enabledCheckbox.Checked;

			return true;
		}

		private void _checkAllButton_Click(object sender, EventArgs e)
		{
			_columnOrderFlowContainer.SetAllToVisible();
		}

		private void _uncheckAllButton_Click(object sender, EventArgs e)
		{
			_columnOrderFlowContainer.SetAllToInvisible();
		}

		private void _resetButton_Click(object sender, EventArgs e)
		{
			// Rebuilds the list from the table's query columns, passing null in place of the saved
			// visible columns. The table itself changes only in TryApplyChanges.
			_columnOrderFlowContainer.SetContext(_table.QueryColumns, null);
		}

		private void UpdateColumnOrderEnabledness(object sender, EventArgs e)
		{
			UpdateColumnOrderEnabledness();
		}

		private void UpdateColumnOrderEnabledness()
		{
			_columnOrderFlowContainer.Enabled = _buttonPanel.Enabled = _enabledCheckbox.Checked;
		}
	}
}
