/*
 * Extends IQueryOptimiser with the calculation functions that the spreadsheet formulas call. Each
 * one takes hierarchy, level or measure arguments plus the sheet, column and row of the calling
 * cell, and returns a string. They cover sums and averages to date over a time hierarchy, minimum
 * and maximum over a hierarchy or at one level, range calculations driven by an operation and a
 * parameter, and basket analysis. An implementation is added to the engine through
 * IQueryEngineRegistrar.RegisterCalcFunctions.
 */
namespace TalmeVio.SpreadsheetFunctions
{
	public interface ICalcFunctionsOptimiser : IQueryOptimiser
	{
		/// <summary>
		/// The trailing sheet, col and row arguments locate the formula cell, the same worksheet,
		/// column and row triple that IExcelCubeStoredItem exposes.
		/// </summary>
		string Calc7DayAvg(string timeHierarchy, string measure, string sheet, int col, int row);
		string CalcAvgMtd(string timeHierarchy, string measure, string sheet, int col, int row);
		string CalcAvgPeriodsToDate(string timeHierarchy, string timeLevel, string measure, string sheet, int col, int row);
		string CalcAvgYtd(string timeHierarchy, string measure, string sheet, int col, int row);
		string CalcBasketAnalysis(string hierarchy, string level, string member, string sheet, int col, int row);
		string CalcMax(string hierarchy, string measure, string sheet, int col, int row);
		string CalcMaxAtLevel(string hierarchy, string level, string measure, string sheet, int col, int row);
		string CalcMin(string hierarchy, string measure, string sheet, int col, int row);
		string CalcMinAtLevel(string hierarchy, string level, string measure, string sheet, int col, int row);
		/// <summary>
		/// The range variants add an operation and a parameter string to the usual arguments, and
		/// CalcRangeAtLevel also restricts the calculation to a level.
		/// </summary>
		string CalcRange(string hierarchy, string measure, string operation, string parameter, string sheet, int col, int row);
		string CalcRangeAtLevel(string hierarchy, string level, string measure, string operation, string parameter, string sheet, int col, int row);
		string CalcSumMtd(string timeHierarchy, string measure, string sheet, int col, int row);
		string CalcSumPeriodsToDate(string timeHierarchy, string timeLevel, string measure, string sheet, int col, int row);
		string CalcSumYtd(string timeHierarchy, string measure, string sheet, int col, int row);
	}
}
