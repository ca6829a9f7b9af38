/*
 * Contract for storing a microchart render handler under a sheet name, column and row, and for
 * looking it up there.
 */
using TalmeVio.Model;
using TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions
{
	public interface IMicrochartWorkbook
	{
		void AddMicroChart(string sheet, int col, int row, MicroChartRenderHandler handler);

		bool TryGetMicroChart(string sheet, int col, int row, out MicroChartRenderHandler handler);
	}
}
