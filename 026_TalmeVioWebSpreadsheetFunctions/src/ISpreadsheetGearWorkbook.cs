/*
 * Exposes the SpreadsheetGear workbook behind an implementing object.
 */
using SpreadsheetGear;

namespace TalmeVio.Web.SpreadsheetFunctions
{
	public interface ISpreadsheetGearWorkbook
	{
		IWorkbook SsgWorkbook { get; }
	}
}
