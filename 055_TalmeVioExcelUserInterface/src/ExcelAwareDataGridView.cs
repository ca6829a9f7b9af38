/*
 * A buffered grid that carries the WorkbookSet used by its Excel-aware editing controls.
 * Initialise must run before range picker editors attach, because they read WorkbookSet at that
 * moment.
 */
namespace TalmeVio.Excel.UserInterface
{
	using System.Windows.Forms;

	using TalmeVio.Excel.Model;

	public class ExcelAwareDataGridView : BufferedDataGridView
	{
		public WorkbookSet WorkbookSet { get; private set; }

		public void Initialise(WorkbookSet workbookSet)
		{
			WorkbookSet = workbookSet;
		}

		protected override void OnCellValidating(DataGridViewCellValidatingEventArgs e)
		{
			base.OnCellValidating(e);

			// While a cell in a slicer range picker column is validating, focus moves to the
			// editing panel.
			var col = Columns[e.ColumnIndex] as DataGridViewExcelRangeSlicerPickerColumn;

			if (col != null)
			{
				if (EditingPanel != null)
				{
					EditingPanel.Select();
				}
			}
		}
	}
}
