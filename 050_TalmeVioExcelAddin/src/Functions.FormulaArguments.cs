/*
 * Returns the text values of chosen arguments from a cell formula that calls a named function: the
 * formula is split into argument strings, and each requested one is resolved to text. The
 * overloads take an explicit formula, a caller reference whose formula is read, or nothing, in
 * which case the calling cell supplies the workbook, sheet and formula. Every path ends in the
 * formula-based overload, and index ranges are first expanded into explicit index lists.
 */
using System;
using System.Linq;
using ExcelDna.Integration;
using TalmeVio.Excel.Model;
using TalmeVioRange = TalmeVio.Model.Range;
using TalmeVioWorkbook = TalmeVio.Excel.Model.Workbook;


namespace TalmeVio.Excel.Addin
{

	public static partial class Functions
	{

		static object XL3DataSeriesLookup_Impl(int connection, string memberSet, string measure, params object[] hiermems)
		{
			// Forwards unchanged, passing hiermems on as the same array.
			return XL3MdxDataSeries_Impl(connection, memberSet, measure, hiermems);
		}

		static string[] GetFormulaStringArguments(string workbookname, string worksheetname, string formula, string functionName, int from, int to)
		{
			int[] argIndexes = GetIntsBetween(from, to);

			return GetFormulaStringArguments(workbookname, worksheetname, formula, functionName, argIndexes);
		}

		static int[] GetIntsBetween(int from, int to)
		{
			// Inclusive range: from 2 to 4 gives length 3 and {2, 3, 4}; to equal to from - 1
			// gives an empty array, and a smaller to makes a negative size, which throws.
			var argIndexes = new int[(to - from) + 1];
			for (int i = from; i <= to; i++)
			{
				argIndexes[i - from] = i;
			}
			return argIndexes;
		}

		static string[] GetFormulaStringArguments(string workbookname, string worksheetname, string formula, string functionName, params int[] argIndexes)
		{
			TalmeVioWorkbook book = WorkbookSet.GetWorkbook(workbookname);
			var args = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArguments(formula, functionName);

			// When the parser returns null, that null is passed on rather than an array of empty
			// slots.
			if (args == null) return null;

			// A slot stays null when its index is past the parsed arguments, when the argument is
			// empty, or when evaluation yields null.
			string[] argumentValues = new string[argIndexes.Length];
			// The worksheet is fetched only when some argument needs evaluating, then reused for
			// the rest.
			TalmeVio.Model.Worksheet ws = null;
			for (int i = 0; i < argIndexes.Length; i++)
			{
				int index = argIndexes[i];
				if (index < args.Length)
				{
					string arg = args[index];

					if (!String.IsNullOrEmpty(arg))
					{
						string directString = null;
						// A fully quoted literal has its outer quotes stripped and doubled quotes
						// unescaped, so "a""b" becomes a"b.
						if (arg.Length > 1 && arg[0] == '\"' && arg[arg.Length - 1] == '\"')
						{
							directString = arg.Substring(1, arg.Length - 2).Replace("\"\"", "\"");
						}

						// A quote still left means an expression such as "a"&"b", whose stripped
						// form a"&"b still contains one; it is globalized and evaluated as a
						// formula.
						if ((directString != null && directString.Contains('"')) || (directString == null && arg.Contains('"')))
						{
							if (ws == null)
								ws = book.Worksheets[worksheetname];
							object result = ws.EvaluateValue(book.QueryEngine.SpreadsheetCommon.GlobalizeFormula("=" + arg));
							if (result != null)
								argumentValues[i] = result.ToString();
						}
						else if (directString != null)
						{
							argumentValues[i] = directString;
						}
						else
						{
							// An unquoted argument is tried as a reference; if it is not one, such
							// as a plain number, its raw text is kept.
							if (ws == null)
								ws = book.Worksheets[worksheetname];
							TalmeVioRange range = TryEvalRange(ws, arg);
							if (range == null) 
							{
								argumentValues[i] = arg;
							}
							else
							{
								object value = range.Value;
								if (value != null)
									argumentValues[i] = value.ToString();
							}
						}
					}
				}
			}

			return argumentValues;
		}

		// Try evaluate range, support excel 2010 +R1C2 
		private static TalmeVioRange TryEvalRange(TalmeVio.Model.Worksheet ws, string arg)
		{
			TalmeVioRange range = ws.EvaluateRange(arg);

			// On failure, retry without a leading plus, so +R1C2 resolves like R1C2; arg is
			// non-empty here because the caller skips empty arguments.
			if (range == null && arg[0] == '+')
				range = ws.EvaluateRange(arg.Substring(1));

			return range;
		}

		static string[] GetFormulaStringArguments(string workbookname, string worksheetname, ExcelReference caller, string functionName, int from, int to)
		{
			int[] argIndexes = GetIntsBetween(from, to);
			return GetFormulaStringArguments(workbookname, worksheetname, caller, functionName, argIndexes);
		}

		static string[] GetFormulaStringArguments(string workbookname, string worksheetname, ExcelReference caller, string functionName, params int[] argIndexes)
		{
			// The formula text is read from the caller cell before parsing.
			string formula = GetFormula(caller, workbookname, worksheetname);
			return GetFormulaStringArguments(workbookname, worksheetname, formula, functionName, argIndexes);
		}

		static string[] GetFormulaStringArguments(string functionName, int from, int to)
		{
			int[] argIndexes = GetIntsBetween(from, to);
			return GetFormulaStringArguments(functionName, argIndexes);
		}

		static string[] GetFormulaStringArguments(string functionName, params int[] argIndexes)
		{
			string workbookname = null, worksheetname = null, formula = null;
			ExcelReference caller;
			// Only the workbook, sheet and formula are used; the caller reference is not.
			GetCallerInfo(out caller, out workbookname, out worksheetname, out formula);
			return GetFormulaStringArguments(workbookname, worksheetname, formula, functionName, argIndexes);
		}
	}
}
