/*
 * Exposes Excel worksheet functions, registered through Excel-DNA, that read cube values and
 * dimension data either by tabular column/value slicers or with TM1-style names. Every public
 * function follows the same path: GetCallerInfo identifies the calling cell, workbook file and
 * sheet, and GetWorkbook resolves the workbook model. If no model is found, the function returns
 * HandleBookIsUnknown; otherwise it delegates to book.QueryEngine or its TM1 member and passes
 * along whatever that returns. Any exception is routed through OnFunctionException and
 * FormulaExceptionThrown, so the function returns a value instead of throwing. DBR picks between
 * two private cell-lookup paths based on a workbook permission.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using ExcelError = ExcelDna.Integration.ExcelError;
using MetadataException = TalmeVio.Data.Access.MetadataException;

namespace TalmeVio.Excel.Addin
{
	/// <summary>
	/// Functions that mimic the BI Engine functionality
	/// </summary>
	public static partial class Functions
	{
		#region BI Worksheet functions

		/// <summary>
		/// Mimic's the behavior of BI engine.
		/// </summary>
		/// <param name="connection">The index of the connection to use</param>
		/// <param name="measure">The measure to return values for</param>
		/// <param name="column1">First column</param>
		/// <param name="member1">First member</param>
		/// <param name="column2">Second column</param>
		/// <param name="member2">Second member</param>
		/// <param name="column3">Third column</param>
		/// <param name="member3">Third member</param>
		/// <param name="column4">Fourth column</param>
		/// <param name="member4">Fourth member</param>
		/// <param name="column5">Fifth column</param>
		/// <param name="member5">Fifth member</param>
		/// <param name="column6">Sixth column</param>
		/// <param name="member6">Sixth member</param>
		/// <param name="column7">Seventh column</param>
		/// <param name="member7">Seventh member</param>
		/// <param name="column8">Eighth column</param>
		/// <param name="member8">Eighth member</param>
		/// <param name="column9">Ninth column</param>
		/// <param name="member9">Ninth member</param>
		/// <param name="column10">Tenth column</param>
		/// <param name="member10">Tenth member</param>
		/// <param name="column11">Eleventh column</param>
		/// <param name="member11">Eleventh member</param>
		/// <param name="column12">Twelfth column</param>
		/// <param name="member12">Twelfth member</param>
		/// <param name="column13">Thirteenth column</param>
		/// <param name="member13">Thirteenth member</param>
		/// <param name="column14">Fourteenth column</param>
		/// <param name="member14">Fourteenth member</param>
		/// <returns>Selection from cube</returns>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true,
		               Category = "DorriliaXL", Description = "Returns a cube cell value for a given cross section of the cube.")]
		public static object XL3LookupTabular(
			[ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
			[ExcelArgument(Name = "Measure", Description = "Measure to use")] string measure,
			[Optional]
			[ExcelArgument(Name = "Column 1 (optional)", Description = "Column name")] object column1,
			[Optional]
			[ExcelArgument(Name = "Value 1 (optional)", Description = "Value")] object member1,
			[Optional]
			[ExcelArgument(Name = "Column 2 (optional)", Description = "Column name")] object column2,
			[Optional]
			[ExcelArgument(Name = "Value 2 (optional)", Description = "Value")] object member2,
			[Optional]
			[ExcelArgument(Name = "Column 3 (optional)", Description = "Column name")] object column3,
			[Optional]
			[ExcelArgument(Name = "Value 3 (optional)", Description = "Value")] object member3,
			[Optional]
			[ExcelArgument(Name = "Column 4 (optional)", Description = "Column name")] object column4,
			[Optional]
			[ExcelArgument(Name = "Value 4 (optional)", Description = "Value")] object member4,
			[Optional]
			[ExcelArgument(Name = "Column 5 (optional)", Description = "Column name")] object column5,
			[Optional]
			[ExcelArgument(Name = "Value 5 (optional)", Description = "Value")] object member5,
			[Optional]
			[ExcelArgument(Name = "Column 6 (optional)", Description = "Column name")] object column6,
			[Optional]
			[ExcelArgument(Name = "Value 6 (optional)", Description = "Value")] object member6,
			[Optional]
			[ExcelArgument(Name = "Column 7 (optional)", Description = "Column name")] object column7,
			[Optional]
			[ExcelArgument(Name = "Value 7 (optional)", Description = "Value")] object member7,
			[Optional]
			[ExcelArgument(Name = "Column 8 (optional)", Description = "Column name")] object column8,
			[Optional]
			[ExcelArgument(Name = "Value 8 (optional)", Description = "Value")] object member8,
			[Optional]
			[ExcelArgument(Name = "Column 9 (optional)", Description = "Column name")] object column9,
			[Optional]
			[ExcelArgument(Name = "Value 9 (optional)", Description = "Value")] object member9,
			[Optional]
			[ExcelArgument(Name = "Column 10 (optional)", Description = "Column name")] object column10,
			[Optional]
			[ExcelArgument(Name = "Value 10 (optional)", Description = "Value")] object member10,
			[Optional]
			[ExcelArgument(Name = "Column 11 (optional)", Description = "Column name")] object column11,
			[Optional]
			[ExcelArgument(Name = "Value 11 (optional)", Description = "Value")] object member11,
			[Optional]
			[ExcelArgument(Name = "Column 12 (optional)", Description = "Column name")] object column12,
			[Optional]
			[ExcelArgument(Name = "Value 12 (optional)", Description = "Value")] object member12,
			[Optional]
			[ExcelArgument(Name = "Column 13 (optional)", Description = "Column name")] object column13,
			[Optional]
			[ExcelArgument(Name = "Value 13 (optional)", Description = "Value")] object member13,
			[Optional]
			[ExcelArgument(Name = "Column 14 (optional)", Description = "Column name")] object column14,
			[Optional]
			[ExcelArgument(Name = "Value 14 (optional)", Description = "Value")] object member14)
		{
			// The outer try catches every exception. It logs the exception through
			// OnFunctionException and returns the FormulaExceptionThrown result, so nothing
			// escapes a function that is declared IsExceptionSafe.
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				// This overload also returns the caller's formula text, which GetCaller needs
				// later together with the sheet name and the caller reference to describe the
				// calling cell to the query engine.
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				// With no workbook model for the file there is no QueryEngine to ask, so the
				// calling cell gets whatever HandleBookIsUnknown produces for its sheet, column
				// and row.
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// While in-cell chart formulae are being inserted, the function returns null and
				// sends no query to the engine.
				if (book.InCellChartFormulae.InsertionsExecuting)
					return null;

				// Check the connection is valid
				if (book.Connections[connection] == null)
					return "#con!";

				// Get slicers
				string[] columns;
				// GetSlicerTuple fills two arrays from the fourteen optional column/value pairs,
				// columns and members. Only the members array is altered below before both arrays
				// are handed to TabularLookup.
				object[] members;
				GetSlicerTuple(out columns, out members, column1, member1, column2, member2, column3, member3, column4, member4, column5, member5, column6, member6, column7,
						 member7, column8, member8, column9, member9, column10, member10, column11, member11, column12, member12, column13, member13, column14, member14);

				// Only #N/A and #NULL! are turned into null here. Any other Excel error, such as
				// #DIV/0!, stays in the members array and reaches TabularLookup unchanged.
				for (int i = 0; i < members.Length; i++)
				{
					// BIE Acts like the slicer is not filtering when it gets these errors, so replicate
					if (members[i] is ExcelError)
					{
						// The unbox is safe because the is-check above has already confirmed the
						// element is an ExcelError.
						ExcelError error = (ExcelError)members[i];
						if (error == ExcelError.ExcelErrorNA || error == ExcelError.ExcelErrorNull)
							members[i] = null;
					}
				}

				// The inner try catches only MetadataException. It converts the exception without
				// calling OnFunctionException, so metadata failures are neither logged nor added
				// to FunctionExceptions.
				try
				{
					// Get the lookup
					double? cellValue;
					string formattingString;
					// C# evaluates arguments left to right, so TabularLookup runs and assigns
					// cellValue and formattingString before they are passed to
					// GetLookupReturnValue. That method combines the raw result, the numeric
					// value, the format, the workbook and the caller position into the value shown
					// in the cell.
					return GetLookupReturnValue(book.QueryEngine.TabularLookup(GetCaller(formula, sheetName, caller), connection, measure, columns, members, out cellValue, out formattingString), cellValue, formattingString, book, sheetName, caller.ColumnFirst, caller.RowFirst);
				}
				catch (MetadataException me)
				{
					// A MetadataException becomes a formula result right away, without the logging
					// done in the outer catch.
					return FormulaExceptionThrown(me);
				}
			}
			catch (Exception ex)
			{
				// Logging comes before building the return value. OnFunctionException swallows its
				// own failures, so FormulaExceptionThrown still runs even if logging fails.
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Takes the format string, returns a format string that take's into account the user's value for CultureInfo.CurrentCulture.DateTimeFormat
		/// For example: d/M/yyyy ==> M/d/yyyy
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Converts a format string so it can be used in different locales.")]
		public static object XL3LocaliseFormatString([ExcelArgument(Name = "Format String", Description = "Format String")] string formatString)
		{
			// Unlike the lookup functions, this path has no in-cell chart insertion check. It only
			// needs a known workbook, so it can reach that workbook's QueryEngine.
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				// This overload omits the formula text because LocaliseFormatString does not take
				// a caller descriptor.
				GetCallerInfo(out caller, out bookFilename, out sheetName);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// The conversion is done by the workbook's query engine, so the result depends on
				// that workbook's QueryEngine rather than on anything computed here.
				return book.QueryEngine.LocaliseFormatString(formatString);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// This is the shared error sink for every catch block in the class. It writes the
		/// exception to _logger and records it with a local timestamp in
		/// Core.WorkbookSet.FunctionExceptions.
		/// </summary>
		static void OnFunctionException(Exception ex)
		{
			// Any failure while logging or recording is swallowed. This keeps the caller's catch
			// block able to return its FormulaExceptionThrown result instead of throwing a second
			// exception.
			try
			{
				_logger.Error(ex, "Exception running function");
				// DateTime.Now stamps the entry with local time, not UTC.
				Core.WorkbookSet.FunctionExceptions.Add(Tuple.Create(ex, DateTime.Now));
			}
			catch
			{ }
		}

		/// <summary>
		/// Registered TM1 cell lookup. It gathers up to twenty member strings into a tuple and
		/// hands them to DBRW_Impl. DBRW_Impl repeats the caller and workbook lookup itself.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns a cube cell value for a given cross section of the cube.")]
		public static object DBRW(
			[ExcelArgument(Name = "Server:Cube", Description = "Connection to use")] string connection,
			string member1, string member2, string member3, string member4, string member5, string member6, string member7, string member8, string member9, string member10,
			string member11, string member12, string member13, string member14, string member15, string member16, string member17, string member18, string member19, string member20)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				// The workbook is checked here so that an unknown book gets the
				// HandleBookIsUnknown result before any tuple is built.
				GetCallerInfo(out caller, out bookFilename, out sheetName);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// Build the tuple (need array not references)
				var mems = GetTM1Tuple(member1, member2, member3, member4, member5, member6, member7, member8, member9, member10, member11, member12, member13, member14, member15, member16, member17, member18, member19, member20);

				// The connection string is passed on untouched. DBRW_Impl passes it as-is to
				// TM1.DBR.
				return DBRW_Impl(connection, mems);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// This is not registered as a worksheet function because it has no ExcelFunction
		/// attribute. It is reached only from DBR when nested functions are permitted. It mirrors
		/// DBRW but ends in DBRSingle_Impl, which resolves the connection before querying.
		/// </summary>
		static object DBRSingle(
			string connection,
			string member1, string member2, string member3, string member4, string member5, string member6, string member7, string member8, string member9, string member10,
			string member11, string member12, string member13, string member14, string member15, string member16, string member17, string member18, string member19, string member20)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				GetCallerInfo(out caller, out bookFilename, out sheetName);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// Build the tuple (need array not references)
				var mems = GetTM1Tuple(member1, member2, member3, member4, member5, member6, member7, member8, member9, member10, member11, member12, member13, member14, member15, member16, member17, member18, member19, member20);

				// The tuple has already been truncated at the first empty member by GetTM1Tuple.
				return DBRSingle_Impl(connection, mems);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Registered TM1 cell lookup that chooses its route from the workbook's NestedFunctions
		/// permission. Each route then repeats GetCallerInfo and GetWorkbook, so the caller is
		/// resolved three times per call.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns a cube cell value for a given cross section of the cube.")]
		public static object DBR(
			[ExcelArgument(Name = "Server:Cube", Description = "Connection to use")] string connection,
			string member1, string member2, string member3, string member4, string member5, string member6, string member7, string member8, string member9, string member10,
			string member11, string member12, string member13, string member14, string member15, string member16, string member17, string member18, string member19, string member20)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// When NestedFunctions is allowed, the call goes through DBRSingle and then
				// DBRSingle_Impl. Otherwise it falls through to DBRW and then DBRW_Impl. Both
				// branches receive the same twenty members in the same order.
				if (book.Permissions.IsPermissionAllowed(BookPermissions.NestedFunctions, true))
					return DBRSingle(connection, member1, member2, member3, member4, member5, member6, member7, member8, member9, member10, member11, member12, member13, member14, member15, member16, member17, member18, member19, member20);

				return DBRW(connection, member1, member2, member3, member4, member5, member6, member7, member8, member9, member10, member11, member12, member13, member14, member15, member16, member17, member18, member19, member20);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Copies the leading run of non-empty members into a new array. For example, members "A",
		/// "B", "", "D" give ["A", "B"]. The "D" is dropped because the loop stops at the first
		/// gap. If the first member is empty, the result is an empty array.
		/// </summary>
		static string[] GetTM1Tuple(params string[] members)
		{
			// Build the tuple (need array not references)
			List<string> tuple = new List<string>();
			for (int i = 0; i < members.Length; i++)
			{
				// This is break, not continue. A null or empty member in any position ends the
				// tuple, and every member after it is ignored.
				if (string.IsNullOrEmpty(members[i]))
					break;

				tuple.Add(members[i]);
			}

			// ToArray returns a new array independent of the list, which goes out of scope here.
			return tuple.ToArray();
		}

		/// <summary>
		/// Takes the tuple element members as explicit members
		/// and returns the value
		/// </summary>
		static object DBRW_Impl(string connection, string[] mems)
		{
			// This path does no connection check of its own. The connection string goes directly
			// to TM1.DBR, unlike DBRSingle_Impl, which resolves a Connection object first and
			// returns "#con!" if none is found.
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// Returns null without querying while in-cell chart formulae are being inserted,
				// matching the tabular lookup.
				if (book.InCellChartFormulae.InsertionsExecuting)
					return null;

				object returnValue;
				try
				{
					// Get the lookup
					double? cellValue;
					string formattingString;
					// As in the tabular lookup, left-to-right evaluation means TM1.DBR fills
					// cellValue and formattingString before GetLookupReturnValue reads them.
					returnValue = GetLookupReturnValue(book.QueryEngine.TM1.DBR(GetCaller(formula, sheetName, caller), connection, mems, out cellValue, out formattingString), cellValue, formattingString, book, sheetName, caller.ColumnFirst, caller.RowFirst);
				}
				catch (MetadataException)
				{
					// For TM1 lookups a MetadataException becomes the literal text "#mem!" rather
					// than a FormulaExceptionThrown result. It is not logged.
					return "#mem!";
				}

				return returnValue;
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// As DBRW, but forces the formula to be non-volatile
		/// because the current cell is not allowed to be part
		/// of the mdx query
		/// </summary>
		static object DBRSingle_Impl(string connection, string[] mems)
		{
			// Shares the caller and workbook steps with DBRW_Impl. The difference is that the
			// connection string is resolved through TM1Controller.GetTM1Connection, and the
			// resulting Connection object is handed to TM1.DBRSingle.
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				if (book.InCellChartFormulae.InsertionsExecuting)
					return null;

				// Check the connection is valid
				Connection conn = TM1Controller.GetTM1Connection(book, connection);

				// If GetTM1Connection finds no connection for this workbook and name, the cell
				// shows the text "#con!" and no query is sent.
				if (conn == null)
					return "#con!";

				object returnValue;
				try
				{
					// Get the lookup
					double? cellValue;
					string formattingString;
					// Here the query receives the resolved Connection object rather than the raw
					// string. Its out values are filled before GetLookupReturnValue reads them.
					returnValue = GetLookupReturnValue(book.QueryEngine.TM1.DBRSingle(GetCaller(formula, sheetName, caller),
					                                                                  conn, mems, out cellValue, out formattingString), cellValue, formattingString, book, sheetName, caller.ColumnFirst, caller.RowFirst);
				}
				catch (MetadataException)
				{
					// A MetadataException maps to "#mem!" and is not logged, exactly as in
					// DBRW_Impl.
					return "#mem!";
				}

				return returnValue;
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Returns an element from a dimension according to the sort and filter
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns an element from a dimension.")]
		public static object SUBNM(
			[ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension,
			[ExcelArgument(Name = "Subset", Description = "Subset")] string subset,
			[Optional] [ExcelArgument(Name = "Selection", Description = "Selection")] object selection,
			[Optional] [ExcelArgument(Name = "Alias", Description = "Alias")] object alias)
		{
			// system wrappering
			try
			{
				// The formula text is gathered so that GetCaller can pass a full description of
				// the calling cell to the TM1 engine.
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// A numeric selection stays a double and text stays a string, so TM1.SUBNM
				// receives the selection in its original type.
				var sel = GetTypedStringOrDouble(selection);

				// Get the typed parameters
				var typedAlias = GetOptionalStringParameter(alias);

				// Whatever TM1.SUBNM returns, a value or an error text, becomes the cell result
				// unchanged.
				return book.QueryEngine.TM1.SUBNM(GetCaller(formula, sheetName, caller), dimension, subset, sel, typedAlias);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// As for SUBNM, but without subsetting
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns an element from a dimension.")]
		public static object DIMNM(
			[ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension,
			[Optional] [ExcelArgument(Name = "Selection", Description = "Selection")] object selection,
			[Optional] [ExcelArgument(Name = "Alias", Description = "Alias")] object alias)
		{
			// system wrappering
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// Same typing as SUBNM: a numeric selection is passed on as a double, and anything
				// else goes through GetOptionalStringParameter.
				var sel = GetTypedStringOrDouble(selection);

				// Get the typed parameters
				var typedAlias = GetOptionalStringParameter(alias);

				// Same as SUBNM except there is no subset argument. The engine receives only the
				// dimension, the typed selection and the alias.
				return book.QueryEngine.TM1.DIMNM(GetCaller(formula, sheetName, caller), dimension, sel, typedAlias);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Returns the element with the first dim index, adhering to sort order
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns the first element from a dimension.")]
		public static object DFRST([ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// No check for in-cell chart insertions is made here. The dimension string goes
				// directly to TM1.DFRST together with the caller descriptor.
				return book.QueryEngine.TM1.DFRST(GetCaller(formula, sheetName, caller), dimension);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Returns the index of the element
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns the index of an element from a dimension.")]
		public static object DIMIX(
			[ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension,
			[ExcelArgument(Name = "Selection", Description = "Selection")] string selection)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// Unlike SUBNM and DIMNM, selection is declared as string here, so it is passed
				// through without the string-or-double typing step.
				return book.QueryEngine.TM1.DIMIX(GetCaller(formula, sheetName, caller), dimension, selection);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Returns the maximum possible index for the dimension
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns number of elements in a dimension.")]
		public static object DIMSIZ([ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// The dimension argument is passed unchanged. Any parsing of its server and
				// dimension parts happens inside TM1.DIMSIZ.
				return book.QueryEngine.TM1.DIMSIZ(GetCaller(formula, sheetName, caller), dimension);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Returns the maximum possible level for the dimension
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns number of levels in a dimension.")]
		public static object DNLEV([ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// Delegates directly to TM1.DNLEV. The result, or any exception it throws, is
				// handled in the same way as in the other functions.
				return book.QueryEngine.TM1.DNLEV(GetCaller(formula, sheetName, caller), dimension);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Returns the element after the specified element, sticking to the
		/// dimension sort/filter order
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns the next element from a dimension.")]
		public static object DNEXT([ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension,
		                           [ExcelArgument(Name = "Selection", Description = "Selection")] string selection)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// The selection string is passed as-is, and the engine decides which element
				// follows it.
				return book.QueryEngine.TM1.DNEXT(GetCaller(formula, sheetName, caller), dimension, selection);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Returns the type of the element in the dimension, helpful when
		/// applying formatting
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns the type of an element from a dimension.")]
		public static object DTYPE([ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension,
		                           [ExcelArgument(Name = "Selection", Description = "Selection")] string selection)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// Delegates to TM1.DTYPE with the dimension and element selection unchanged.
				return book.QueryEngine.TM1.DTYPE(GetCaller(formula, sheetName, caller), dimension, selection);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// returns String if string, Double if double
		/// </summary>
		static object GetTypedStringOrDouble(object selection)
		{
			// Only a boxed double goes down the numeric path. If GetOptionalDoubleParameter
			// returns null for it, the ?? falls back to the string conversion. For example, a cell
			// holding 3 arrives as 3.0 and is returned as a double, while "Total" is returned as a
			// string.
			var doubleSel = selection is double ? GetOptionalDoubleParameter(selection) : null;
			return doubleSel ?? (object)GetOptionalStringParameter(selection);
		}

		/// <summary>
		/// Registered attribute lookup that passes dimension, element and attribute straight to
		/// TM1.DBRA after the usual caller and workbook checks.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns an element attribute.")]
		public static object DBRA([ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension,
		                          [ExcelArgument(Name = "Element", Description = "Element")] string element,
		                          [ExcelArgument(Name = "Attribute", Description = "Attribute")] string attribute)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// Argument order is preserved: dimension, then element, then attribute.
				return book.QueryEngine.TM1.DBRA(GetCaller(formula, sheetName, caller), dimension, element, attribute);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Registered child lookup. Excel supplies the index as a double, and it is converted to
		/// int before delegation.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns a child of an element.")]
		public static object ELCOMP([ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension,
		                            [ExcelArgument(Name = "Element", Description = "Element")] string element,
		                            [ExcelArgument(Name = "Index", Description = "Index")] double index)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// The (int) cast truncates toward zero. For example, 2.9 becomes 2 and -1.5
				// becomes -1, so fractional indexes never reach the engine.
				return book.QueryEngine.TM1.ELCOMP(GetCaller(formula, sheetName, caller), dimension, element, (int)index);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Registered child-count lookup with the same caller and workbook checks. The result comes
		/// entirely from TM1.ELCOMPN.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns the child count of an element.")]
		public static object ELCOMPN([ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension,
		                             [ExcelArgument(Name = "Element", Description = "Element")] string element)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// Passes the dimension and element as received. An empty element string is not
				// filtered out here.
				return book.QueryEngine.TM1.ELCOMPN(GetCaller(formula, sheetName, caller), dimension, element);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// This function takes child first and parent second. That is the reverse of ELISPAR, and
		/// the order is kept when calling TM1.ELISCOMP.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns whether the child is directly below the parent.")]
		public static object ELISCOMP([ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension,
		                              [ExcelArgument(Name = "Child Element", Description = "Child Element")] string child,
		                              [ExcelArgument(Name = "Parent Element", Description = "Parent Element")] string parent)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// Arguments go to TM1.ELISCOMP in child-then-parent order, matching this
				// function's own signature.
				return book.QueryEngine.TM1.ELISCOMP(GetCaller(formula, sheetName, caller), dimension, child, parent);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// This function takes parent first and child second. That is the reverse of ELISCOMP, and
		/// TM1.ELISPAR receives them in that same order.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns whether the child is directly below the parent.")]
		public static object ELISPAR([ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension,
		                             [ExcelArgument(Name = "Parent Element", Description = "Parent Element")] string parent,
		                             [ExcelArgument(Name = "Child Element", Description = "Child Element")] string child)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// Arguments go to TM1.ELISPAR in parent-then-child order, matching this function's
				// own signature.
				return book.QueryEngine.TM1.ELISPAR(GetCaller(formula, sheetName, caller), dimension, parent, child);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Registered parent-count lookup with the same caller and workbook checks as the other
		/// dimension functions.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns the parent count of an element.")]
		public static object ELPARN([ExcelArgument(Name = "Server:Dimension", Description = "Connection to use")] string dimension,
		                            [ExcelArgument(Name = "Element", Description = "Element")] string element)
		{
			try
			{
				ExcelReference caller;
				string sheetName;
				string bookFilename;
				string formula;
				GetCallerInfo(out caller, out bookFilename, out sheetName, out formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookFilename);
				if (book == null)
					return HandleBookIsUnknown(bookFilename, sheetName, caller.ColumnFirst, caller.RowFirst);

				// The result of TM1.ELPARN is returned unchanged. Any exception is logged by the
				// catch block below and turned into a FormulaExceptionThrown result.
				return book.QueryEngine.TM1.ELPARN(GetCaller(formula, sheetName, caller), dimension, element);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		#endregion BI Worksheet functions
	}
}
