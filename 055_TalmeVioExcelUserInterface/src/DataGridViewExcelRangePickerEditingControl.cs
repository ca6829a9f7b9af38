/*
 * Hosts an Excel range picker as a grid cell editor, with the selection address string as the
 * cell's formatted value. Any change to the text or a range selection marks the current cell
 * dirty, so the grid commits the edit.
 */
namespace TalmeVio.Excel.UserInterface
{
	using System.Windows.Forms;

	using TalmeVio.Excel.UserInterface.Controls;

	public class DataGridViewExcelRangePickerEditingControl : ExcelRangePicker, IDataGridViewEditingControl
	{
		private DataGridView _editingControlDataGridView;

		public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
		{
			this.Font = dataGridViewCellStyle.Font;
			this.ForeColor = dataGridViewCellStyle.ForeColor;
			this.BackColor = dataGridViewCellStyle.BackColor;
		}

		public DataGridView EditingControlDataGridView
		{
			get
			{
				return _editingControlDataGridView;
			}
			set
			{
				_editingControlDataGridView = value;
				// The picker is initialised only when the host grid is an ExcelAwareDataGridView,
				// using that grid's WorkbookSet. Other grids leave the picker uninitialised.
				var xlGrid = value as ExcelAwareDataGridView;

				if (xlGrid != null)
				{
					InitExcelRangePicker(xlGrid.WorkbookSet, true);
					AutoValidateRange = true;
				}
			}
		}

		public object EditingControlFormattedValue
		{
			get
			{
				return SelectionAddress;
			}
			set
			{
				// A value that is not a string reaches SetSelection as null.
				SetSelection(value as string);
			}
		}

		public int EditingControlRowIndex { get; set; }

		public bool EditingControlValueChanged { get; set; }

		public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
		{
			// The control takes exactly those keys the grid itself does not claim.
			return !dataGridViewWantsInputKey;
		}

		public Cursor EditingPanelCursor
		{
			get { return System.Windows.Forms.Cursors.IBeam; }
		}

		public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
		{
			// A missing address is reported to the grid as an empty string.
			return EditingControlFormattedValue ?? "";
		}

		public void PrepareEditingControlForEdit(bool selectAll)
		{
		}

		public bool RepositionEditingControlOnValueChange
		{
			get { return false; }
		}

		protected override void OnTextChanged(System.EventArgs e)
		{
			EditingControlValueChanged = true;
			// This needs EditingControlDataGridView to be assigned before the text or the
			// selection changes.
			EditingControlDataGridView.NotifyCurrentCellDirty(true);
			base.OnTextChanged(e);
		}

		protected override void OnRangeSelected(System.EventArgs e)
		{
			EditingControlValueChanged = true;
			EditingControlDataGridView.NotifyCurrentCellDirty(true);
			base.OnRangeSelected(e);
		}
	}
}
