/*
 * Exposes an Excel worksheet function that returns one cube cell value for up to twenty
 * hierarchy/member pairs on a numbered connection. The public entry point passes every argument to
 * an overload that splits the pairs into parallel hierarchy and member arrays with GetSlicerTuple.
 * The workbook of the calling cell is then resolved, and its query engine does the lookup.
 * Exceptions are reported and returned as a formula error value instead of reaching Excel.
 */
using System;
using System.Linq;
using TalmeVio.Data.Access;
using ExcelDna.Integration;

namespace TalmeVio.Excel.Addin
{
	public static partial class Functions
	{
		#region XL3 Functions

		[ExcelFunction(Name = "XL3Lookup", IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Returns a cube cell value for a given cross section of the cube.")]
		public static object XL3Lookup(
			[ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
			string hierarchy1, string member1,
			string hierarchy2, string member2,
			string hierarchy3, string member3,
			string hierarchy4, string member4,
			string hierarchy5, string member5,
			string hierarchy6, string member6,
			string hierarchy7, string member7,
			string hierarchy8, string member8,
			string hierarchy9, string member9,
			string hierarchy10, string member10,
			string hierarchy11, string member11,
			string hierarchy12, string member12,
			string hierarchy13, string member13,
			string hierarchy14, string member14,
			string hierarchy15, string member15,
			string hierarchy16, string member16,
			string hierarchy17, string member17,
			string hierarchy18, string member18,
			string hierarchy19, string member19,
			string hierarchy20, string member20)
		{
			try
			{
				// All forty arguments are strings, so this call binds to the params string[]
				// overload: string is a better match than object.
				return XL3Lookup_Impl(connection, hierarchy1, member1, hierarchy2, member2, hierarchy3, member3, hierarchy4, member4, hierarchy5, member5, hierarchy6, member6, hierarchy7, member7, hierarchy8, member8, hierarchy9, member9, hierarchy10, member10, hierarchy11, member11, hierarchy12, member12, hierarchy13, member13, hierarchy14, member14, hierarchy15, member15, hierarchy16, member16, hierarchy17, member17, hierarchy18, member18, hierarchy19, member19, hierarchy20, member20);
			}
			catch (Exception ex)
			{
				// The exception is reported first, then turned into a value the cell can display.
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		private static object XL3Lookup_Impl(
			int connection,
			params object[] hiermems)
		{
			GetSlicerTuple(out string[] hierarchies, out string[] members, hiermems);
			return XL3Lookup_Impl(connection, hierarchies, members);
		}

		private static object XL3Lookup_Impl(
			int connection,
			params string[] hiermems)
		{
			GetSlicerTuple(out var hierarchies, out var members, hiermems);
			return XL3Lookup_Impl(connection, hierarchies, members);
		}

		private static object XL3Lookup_Impl(int connection, string[] hierarchies, string[] members)
		{
			// The calling cell's reference, workbook, sheet and formula identify which workbook's
			// engine answers the query.
			GetCallerInfo(out ExcelReference caller, out string workbookName, out string worksheetName, out string formula);
			var workbook = GetWorkbook(workbookName);
			if (workbook == null)
				return HandleBookIsUnknown(workbookName, worksheetName, caller.ColumnFirst, caller.RowFirst);

			if (workbook.InCellChartFormulae.InsertionsExecuting)
			{
				// We're in the middle of generating charts and inserting formulae,
				// so we should not be re-evaluating.
				return null;
			}

			// A connection number with no entry gives the "#con!" text in the cell instead of a
			// lookup.
			if (workbook.Connections[connection] == null)
				return "#con!";

			try
			{
				// Lookup yields the formula value and outputs a numeric or text result, and
				// GetLookupReturnValue chooses what the cell shows.
				var formulaValue = workbook.QueryEngine.Lookup(
					GetCaller(formula, worksheetName, caller),
					connection,
					hierarchies,
					members,
					out double? lookupValue,
					out string lookupText);

				return GetLookupReturnValue(formulaValue, lookupValue, lookupText, workbook, worksheetName, caller.ColumnFirst, caller.RowFirst);
			}
			catch (MetadataException ex)
			{
				// Only metadata failures are handled here; other exceptions reach the catch in
				// XL3Lookup.
				return FormulaExceptionThrown(ex);
			}

		}
		#endregion
	}
}
