/*
 * A grid column whose cells are Excel range pickers, with a SingleCellSelection flag stored on the
 * column.
 */
namespace TalmeVio.Excel.UserInterface
{
	using System.ComponentModel;
	using System.Windows.Forms;

	public class DataGridViewExcelRangePickerColumn : DataGridViewColumn
	{
		public DataGridViewExcelRangePickerColumn()
			: base(new DataGridViewExcelRangePickerCell())
		{

		}

		[Category("Behavior")]
		[DefaultValue(false)]
		public bool SingleCellSelection { get; set; }

		public override DataGridViewCell CellTemplate
		{
			get
			{
				return base.CellTemplate;
			}
			set
			{
				// Rejecting null and any other cell type guarantees that every cell the grid
				// creates from the template is a range picker cell.
				if (value == null || !(value is DataGridViewExcelRangePickerCell))
				{
					throw new System.ArgumentException("DataGridViewExcelRangePickerColumn can only use DataGridViewExcelRangePickerCell.");
				}

				base.CellTemplate = value;
			}
		}

		public override object Clone()
		{
			DataGridViewExcelRangePickerColumn clonedColumn = base.Clone() as DataGridViewExcelRangePickerColumn;

			if (clonedColumn != null)
			{
				// The base Clone copies only DataGridViewColumn's own properties, so this flag is
				// copied here; otherwise cloned columns would fall back to false.
				clonedColumn.SingleCellSelection = this.SingleCellSelection;
			}
			return clonedColumn;
		}
	}
}
