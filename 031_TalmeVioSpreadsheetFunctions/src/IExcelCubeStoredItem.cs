/*
 * Locates a stored cube item by its worksheet name, column and row.
 */
namespace TalmeVio.SpreadsheetFunctions
{
	internal interface IExcelCubeStoredItem
	{
		string Worksheet { get; }
		int Column { get; }
		int Row { get; }
	}
}
