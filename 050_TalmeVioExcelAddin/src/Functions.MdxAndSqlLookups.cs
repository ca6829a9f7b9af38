/*
 * Excel worksheet functions that run an MDX or SQL expression through the calling workbook's query
 * engine and return a single value, a format code, an array or an error text. Each function first
 * resolves the calling cell to its workbook with GetCallerInfo and GetWorkbook, and answers
 * through HandleBookIsUnknown when that book isn't registered. It then looks up the connection by
 * integer id, returning "#con!" when there is none. Only after these checks are the parsed
 * parameters handed to the workbook's QueryEngine. A MetadataException becomes a cell result
 * through FormulaExceptionThrown, and in the public functions any other exception passes through
 * OnFunctionException first.
 */
using System;
using System.Runtime.InteropServices;
using TalmeVio.Excel.Model;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using ExcelDna.Integration;
using TalmeVio.Model;

namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// Handles the myriad of Calculation methods that are used throughout the life cycle. We provide all the various wrappers and 
    /// implementation code for these method in here
    /// </summary>
    [ExcelFunctionProvider]
    public static partial class Functions
    {
        /// <summary>
        /// Return an tuple Array
        /// </summary>
        /// <returns></returns>
        private static object XL3MdxDataSeries_Impl(int connection, object mdxSetExpression, string measure, params object[] hiermems)
        {
            ExcelReference caller;
            string fullbookname, sheetname, formula;

            // This overload also yields the caller's formula text, which GetCaller below combines
            // with the sheet name and reference to identify the calling cell to the engine.
            GetCallerInfo(out caller, out fullbookname, out sheetname, out formula);
            TalmeVio.Excel.Model.Workbook currentBook = GetWorkbook(fullbookname);
            if (currentBook == null)
            {
                return HandleBookIsUnknown(fullbookname, sheetname, caller.ColumnFirst, caller.RowFirst);
            }
            // While the book's in-cell chart formula insertions are executing, the function
            // returns null straight away and never reaches the query engine.
            if (currentBook.InCellChartFormulae.InsertionsExecuting) return null;

            string expString = GetStringParameter(mdxSetExpression);
            // Connections are indexed by the integer id, and an id with no entry produces the
            // "#con!" text as the cell's value.
            TalmeVio.Data.Connection conn = currentBook.Connections[GetIntParameter(connection)];
            if (conn == null) return "#con!";

            string[] slicerHierarchies, slicerMembers;
            // The trailing hierarchy/member arguments are split into two parallel arrays that the
            // engine receives as the slicer tuple.
            GetSlicerTuple(out slicerHierarchies, out slicerMembers, hiermems);
            try
            {
                string error;
                double?[] values;
                // The engine also returns the values and an error text; both go to the array
                // builder together with the lookup state.
                var returnType = currentBook.QueryEngine.MdxDataSeries(GetCaller(formula, sheetname, caller), conn.Id, expString, measure, slicerHierarchies, slicerMembers, out values, out error);
                // GetLookupArrayReturnValue turns the engine's return type, value array and error
                // text into the object handed back to Excel, with access to the current book.
                return GetLookupArrayReturnValue(returnType, values, error, currentBook);
            }
            catch (MetadataException e)
            {
                // Only MetadataException is converted here, so any other exception leaves this
                // method to its caller.
                return FormulaExceptionThrown(e);
            }
        }

        /// <summary>
        /// Return the value or Format Code for one point in an MDX expression
        /// </summary>
        /// <param name="oConnectionID">The connection to use</param>
        /// <param name="mdxExpression">Input Parameter for the function</param>
        /// <param name="column">Optional Column</param>
        /// <param name="row">Optional Row</param>
        /// <returns>The value in the given cell</returns>
        [ExcelFunction(
         IsMacroType = true,
         IsExceptionSafe = true,
         Category = "DorriliaXL",
         Description = "Returns the value of an MDX statement.")]
        public static object XL3MdxLookup(
            [ExcelArgument(Description = "Connection to use", Name = "Connection")] object oConnectionID,
            [ExcelArgument(Description = "The MDX expression to run", Name = "Expression")] object mdxExpression,
            [ExcelArgument(Description = "The result column to obtain the value from", Name = "Column (Optional)")] [Optional] object column,
            [ExcelArgument(Description = "The result row to obtain the value from", Name = "Row (Optional)")] [Optional] object row)
        {
            // Everything, including caller lookup and parameter parsing, sits inside the try so
            // that every failure still produces a cell result rather than escaping to Excel.
            try
            {
                ExcelReference caller;
                string fullbookname, sheetname;

                GetCallerInfo(out caller, out fullbookname, out sheetname);
                TalmeVio.Excel.Model.Workbook currentBook = GetWorkbook(fullbookname);
                if (currentBook == null)
                {
                    return HandleBookIsUnknown(fullbookname, sheetname, caller.ColumnFirst, caller.RowFirst);
                }

                string expString = GetStringParameter(mdxExpression);
                // The parsed id is used for both the connection check and the engine call, so both
                // refer to the same connection.
                int connId = GetIntParameter(oConnectionID);

                TalmeVio.Data.Connection conn = currentBook.Connections[GetIntParameter(connId)];
                if (conn == null) return "#con!";

                // Each optional argument is read as a nullable int, and an omitted argument gives
                // null rather than a number.
                var col = GetOptionalIntParameter(column);
                var rw = GetOptionalIntParameter(row);

                int columnIndex = !col.HasValue ? 1 : col.Value;
                int rowIndex = !rw.HasValue ? 1 : rw.Value;

                // The optional column and row are 1-based as entered in a cell and default to 1;
                // the query engine takes 0-based offsets, so Column 3, Row 2 becomes columnIndex =
                // 2, rowIndex = 1.
                columnIndex--; rowIndex--;
                double? result;
                string errorMessage, formatCode;
                // The engine reports success through the bool result and fills either the value
                // and format code or the error message.
                if (currentBook.QueryEngine.GetMdxLookup(connId, expString, columnIndex, rowIndex, out result, out formatCode, out errorMessage))
                {
                    // A non-null format code takes precedence, so the cell shows that text and not
                    // the number.
                    if (formatCode != null)
                        return formatCode;

                    if (result == null)
                    {
                        // An empty result is not returned as a bare null; GetNullReturnValue
                        // decides the cell value using the current book.
                        return GetNullReturnValue(currentBook);
                    }
                    return result.Value;
                }
                // When the lookup fails, the engine's error text becomes the cell's value.
                return errorMessage;
            }
            catch (MetadataException ex)
            {
                return FormulaExceptionThrown(ex);
            }
            catch (Exception x)
            {
                // Unexpected exceptions are reported through OnFunctionException before being
                // turned into a formula result like the MetadataException case.
                OnFunctionException(x);
                return FormulaExceptionThrown(x);
            }
        }

        /// <summary>
        /// Return the values of an MDX expression as an array
        /// </summary>
        /// <param name="oConnectionID">The connection to use</param>
        /// <param name="mdxExpression">Input Parameter for the function</param>
        /// <returns>The values of the result</returns>
        [ExcelFunction(
         IsMacroType = true,
         IsExceptionSafe = true,
         Category = "DorriliaXL",
         Description = "Returns the values of an MDX statement in an Array for CSE formulae.")]
        public static object XL3GridArrayLookup(
            [ExcelArgument(Description = "Connection to use", Name = "Connection")] object oConnectionID,
            [ExcelArgument(Description = "The MDX expression to run", Name = "Expression")] object mdxExpression,
            [ExcelArgument(Description = "What to do with members", Name = "Member handling")] [Optional] object memberHandling)
        {
            try
            {
                ExcelReference caller;
                string fullbookname, sheetname;

                GetCallerInfo(out caller, out fullbookname, out sheetname);
                TalmeVio.Excel.Model.Workbook currentBook = GetWorkbook(fullbookname);
                if (currentBook == null)
                {
                    return HandleBookIsUnknown(fullbookname, sheetname, caller.ColumnFirst, caller.RowFirst);
                }

                int connId = GetIntParameter(oConnectionID);

                // Unlike the single-value lookup, only a multidimensional connection is accepted
                // here, and a relational-only id gives "#con!".
                TalmeVio.Data.Connection conn = currentBook.Connections[connId];
                if (conn == null) return "#con!";

                string expString = GetStringParameter(mdxExpression);
                // When member handling is omitted it defaults to 0, and the value is passed to the
                // engine unchanged.
                int memHandling = GetOptionalIntParameter(memberHandling) ?? 0;

                // The engine's result is returned as is, for use as an array (CSE) formula
                // spanning several cells.
                return currentBook.QueryEngine.GetMdxArrayLookup(connId, expString, memHandling);
            }
            catch (MetadataException ex)
            {
                return FormulaExceptionThrown(ex);
            }
            catch (Exception x)
            {
                OnFunctionException(x);
                return FormulaExceptionThrown(x);
            }
        }

        /// <summary>
        /// Return the values of an SQL expression as an array
        /// </summary>
        /// <param name="oConnectionID">The connection to use</param>
        /// <param name="sqlExpression">Input Parameter for the function</param>
        /// <returns>The values of the result</returns>
        [ExcelFunction(
         IsMacroType = true,
         IsExceptionSafe = true,
         Category = "DorriliaXL",
         Description = "Returns the values of an SQL statement in an Array for CSE formulae.")]
        public static object XL3TableArrayLookup(
            [ExcelArgument(Description = "Connection to use", Name = "Connection")] object oConnectionID,
            [ExcelArgument(Description = "The SQL expression to run", Name = "Expression")] object sqlExpression,
            [ExcelArgument(Description = "What to do with members", Name = "Header handling")] [Optional] object headerHandling)
        {
            try
            {
                ExcelReference caller;
                string fullbookname, sheetname;

                GetCallerInfo(out caller, out fullbookname, out sheetname);
                TalmeVio.Excel.Model.Workbook currentBook = GetWorkbook(fullbookname);
                if (currentBook == null)
                {
                    return HandleBookIsUnknown(fullbookname, sheetname, caller.ColumnFirst, caller.RowFirst);
                }

                int connId = GetIntParameter(oConnectionID);

                // An id is accepted when either the multidimensional or the relational connection
                // list has an entry for it. The cast to object makes the second test a plain
                // reference null check that ignores any overloaded == operator.
                if (currentBook.Connections[connId] == null && (object)currentBook.RelationalConnections[connId] == null)
                {
                    return "#con!";
                }

                string expString = GetStringParameter(sqlExpression);
                // The header handling argument defaults to 0 when omitted and is handed to the
                // engine without validation.
                int tabHandling = GetOptionalIntParameter(headerHandling) ?? 0;

                // The connection id goes to the engine rather than the resolved connection, so the
                // engine itself picks whichever connection type matches.
                return currentBook.QueryEngine.GetSqlArrayLookup(connId, expString, tabHandling);
            }
            catch (MetadataException ex)
            {
                return FormulaExceptionThrown(ex);
            }
            catch (Exception x)
            {
                // As in the other public functions, unexpected exceptions are reported first and
                // then returned as the formula result.
                OnFunctionException(x);
                return FormulaExceptionThrown(x);
            }
        }
    }
}
