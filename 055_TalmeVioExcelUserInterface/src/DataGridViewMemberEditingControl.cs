/*
 * Hosts MemberDDLBWithRangePicker as a DataGridView cell editor. The grid sets
 * EditingControlDataGridView, which must be a ConnectionAwareDataGridView, before Value is set.
 * Value reads the Dimension from the column left of the current cell to set the OLAP context, and
 * m_oSelection holds the item the grid reads back as the formatted value. Each selection change
 * marks the cell dirty so the grid commits it.
 */
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// Custom cell editing control for
	/// Excel.UserInterface.DataGridViewMemberCell
	/// </summary>
	public class DataGridViewMemberEditingControl : MemberDDLBWithRangePicker, IDataGridViewEditingControl
	{
		/// <summary>
		/// Set and cleared by DataGridViewMemberCell so the editor carries only one cell's
		/// OptionsUpdated handler at a time.
		/// </summary>
		internal bool hooked = false;

		private ConnectionAwareDataGridView _editingControlDataGridView = null;
		private SelectionItem m_oSelection;

		#region IDataGridViewEditingControl
		public void ApplyCellStyleToEditingControl (DataGridViewCellStyle dataGridViewCellStyle)
		{
			Font = dataGridViewCellStyle.Font;
			ForeColor = dataGridViewCellStyle.ForeColor;
			BackColor = dataGridViewCellStyle.BackColor;
		}

		public DataGridView EditingControlDataGridView
		{
			get { return _editingControlDataGridView; }
			set
			{
				_editingControlDataGridView = value as ConnectionAwareDataGridView;

				RangeSelectorVisible = !_editingControlDataGridView.AllowRangeSelector;

				// Narrow editors still get a drop-down at least 200 wide.
				if (Width < 200) {
					SetDropDownWidth(200);
				}
			}
		}

		public object Value
		{
			set
			{
				if (_editingControlDataGridView != null) {
					m_oSelection = (SelectionItem)value;
					// The dimension is read one column to the left: a member cell in column 2 uses
					// the Dimension in column 1.
					var dims = _editingControlDataGridView[_editingControlDataGridView.CurrentCell.ColumnIndex-1, _editingControlDataGridView.CurrentCell.RowIndex].Value as Dimension;
					if (dims != null && dims.UniqueName != null) {
						SetOlapContext(_editingControlDataGridView.WorkbookSet, _editingControlDataGridView.Connection, dims.UniqueName, null);
						AutoCompleteMode = AutoCompleteMode.None;
						AutoCompleteCustomSource = null;
						m_oSelection = (SelectionItem)value;
					} else {
						// Without a dimension the control is cleared, though a non-null selection
						// is still applied below.
						Clear();
					}
					if (m_oSelection != null) {
						SetSelectionItem(m_oSelection);
					}
				}
			}
		}

		public object EditingControlFormattedValue
		{
			get { return m_oSelection; }
			set { m_oSelection = (SelectionItem)value;}
		}

		public int EditingControlRowIndex
		{ get; set; }

		public bool EditingControlValueChanged
		{ get; set; }

		public bool EditingControlWantsInputKey (Keys keyData, bool dataGridViewWantsInputKey)
		{
			// Keys the grid wants to handle stay with the grid; the editor takes the rest.
			return !dataGridViewWantsInputKey;
		}

		public Cursor EditingPanelCursor
		{
			get { return Cursors.IBeam; }
		}

		public object GetEditingControlFormattedValue (DataGridViewDataErrorContexts context)
		{
			return EditingControlFormattedValue;
		}

		public void PrepareEditingControlForEdit (bool selectAll)
		{
		}

		public bool RepositionEditingControlOnValueChange
		{
			get { return false; }
		}

		#endregion

		/// <summary>
		/// Flags the change and marks the cell dirty, checks for a typed range, then captures the
		/// selection into m_oSelection so the grid reads the new item when it commits.
		/// </summary>
		protected override void OnSelectionChanged ()
		{
			EditingControlValueChanged = true;
			EditingControlDataGridView.NotifyCurrentCellDirty(true);
			CheckIfRangeWasTyped();
			m_oSelection = GetSelectionItem();

			base.OnSelectionChanged();
		}
	}
}
