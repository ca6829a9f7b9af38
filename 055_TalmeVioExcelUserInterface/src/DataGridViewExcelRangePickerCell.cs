/*
 * Grid text cell whose string value holds a range address, and which passes that address to its
 * range-picker editing control when editing starts, along with any Range object stored with it.
 * SetSelection stores both the text and the Range. Assigning Selection directly drops the stored
 * Range, so the editor then gets only text.
 */
using System.Windows.Forms;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface
{
	public class DataGridViewExcelRangePickerCell : DataGridViewTextBoxCell
	{
		private Range _setRange;

		public string Selection
		{
			get
			{
				return this.Value as string;
			}
			set
			{
				this._setRange = null;
				this.Value = value;
			}
		}

		public void SetSelection( Range oRange, string strAddressAsEntered )
		{
			// When a Range comes with the address, the text gets a leading '=', so "A1:B2" becomes
			// "=A1:B2"; an empty address or one already starting with '=' is kept as is.
			if (oRange != null &&
                !string.IsNullOrEmpty(strAddressAsEntered) &&
                strAddressAsEntered[0] != '=')
                strAddressAsEntered = '=' + strAddressAsEntered;
            
            this.Selection = strAddressAsEntered;
			// Must come after the Selection assignment, because the Selection setter clears
			// _setRange.
			this._setRange = oRange;
		}

		public override object Clone()
		{
			return base.Clone() as DataGridViewExcelRangePickerCell;
		}
		public override System.Type EditType
		{
			get
			{
				return typeof(DataGridViewExcelRangePickerEditingControl);
			}
		}
		
		public override void InitializeEditingControl( int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle )
		{
			base.InitializeEditingControl( rowIndex, initialFormattedValue, dataGridViewCellStyle );

			var editor = this.DataGridView.EditingControl as DataGridViewExcelRangePickerEditingControl;
			if (editor != null)
			{
				if (this._setRange != null)
				{
					editor.SetSelection(this._setRange, this.Selection);
				}
				else
				{
					editor.SetSelection(this.Selection);
				}

				var column = this.OwningColumn as DataGridViewExcelRangePickerColumn;
				// Single-cell picking is on only when the owning column is a range-picker column
				// with SingleCellSelection set; any other column turns it off.
				editor.SingleCellSelection = column != null && column.SingleCellSelection;
			}
		}
	}
}
