/*
 * Exposes Excel worksheet functions through Excel-DNA that run SQL against workbook connections,
 * turn ranges into JSON and look up translations. Each public function first finds the calling
 * cell, formula text and workbook, and returns early when the workbook is unknown. The SQL
 * functions do not query during recalculation. XL3SqlArea stores a closure in the workbook's
 * pending insertions, keyed by the calling cell, and the procedure functions hand the workbook a
 * FormulaAction that names a trigger cell to reset to false. Trigger and range arguments are read
 * from the formula text by argument position, not from the evaluated values. The private helpers
 * turn Excel's missing and empty markers into null.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;


using TalmeVio.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Extensions;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Excel.Controller;
using TalmeVio.View;
using TalmeVio.Model.SqlArea;

using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Model.Worksheet;
using Range = TalmeVio.Model.Range;
using QueryTable = TalmeVio.Excel.Model.QueryTable;
using ExcelError = ExcelDna.Integration.ExcelError;

namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {
        /// <summary>
        /// Returns "OK" or an exception message as the cell value, so errors show as text and not
        /// as Excel error codes. SQL work is queued only when a submit or refresh is needed, on the
        /// query engine's first pass, and when both the connection string and the SQL text are
        /// non-empty.
        /// </summary>
        [ExcelFunction(
            IsMacroType = true,
            IsExceptionSafe = true,
            Category = "DorriliaXL",
            Description = "Creates and updatable range based on the results of a SQL Query"
            )]
        public static object XL3SqlArea(
            object RunQuery,
            object SendUpdates,
            object Connection,
            object OutputRange,
            object Sql,
            [Optional] object Parameters,
            [Optional] object UpdateTableSql,
            [Optional] object PostUpdateSql,
            [Optional] object PostUpdateParameters,
            [Optional] object FormulaBasedColumns,
            [Optional] object OutputTotalRows,
            [Optional] object StartRow)
        {
            // Any exception is caught and its message is returned as the cell's text.
            try
            {
                string ConnectionString;
                ExcelReference formulaCaller;
                string bookName;
                string worksheetname;
                string formula;

                // Get information about the caller
                GetCallerInfo(out formulaCaller, out bookName, out worksheetname, out formula);
                // The workbook is looked up by the caller's book name. When it is null, the
                // caller's column and row are passed to HandleBookIsUnknown and its result is
                // returned.
                Workbook book = GetWorkbook(bookName);

                if (book == null)
                    return HandleBookIsUnknown(bookName, worksheetname, formulaCaller.ColumnFirst, formulaCaller.RowFirst);

                // While pending insertions are executing, the function returns before it reads any
                // argument or touches the area, so nothing is queued again during that phase.
                if (book.InCellChartFormulae.InsertionsExecuting)
                    return "OK";

                // The area is keyed by sheet name and the caller's position, with column as X and
                // row as Y. The settings below are written onto this same object on every
                // calculation.
                SqlArea area = SQLAreaController.GetArea(book, worksheetname, new Point(formulaCaller.ColumnFirst, formulaCaller.RowFirst));


                bool blnForceRequery;
                // Argument 0 is RunQuery. A literal TRUE or FALSE in the formula sets the flag and
                // gives no range. A cell reference gives the cell to reset after the query runs.
                Range execRange = GetTriggerParameter(0, RunQuery, worksheetname, formula, book, out blnForceRequery, "XL3SQLAREA");
                bool blnSubmit = false; // Default to false
                Range submitRange = GetTriggerParameter(1, SendUpdates, worksheetname, formula, book, out blnSubmit, "XL3SQLAREA");
                // HandleUpdates is true only when SendUpdates is written as a cell reference. A
                // literal TRUE still sets blnSubmit but leaves HandleUpdates false.
                area.HandleUpdates = submitRange != null;

                // The connection is checked after HandleUpdates has been set, so a "#con!" result
                // leaves that flag already changed on the area.
                if (!TryGetRelationalConnectionString(book, Connection, out ConnectionString))
                    return "#con!";

                // OutputRange is resolved from its text in the formula, argument 3, and not from
                // the value Excel passed in. It must therefore be written as something
                // EvaluateRange can resolve on the caller's sheet.
                Range outputRange = GetParameterAsRange(3, worksheetname, formula, book, "XL3SQLAREA");
                string strSql = GetStringParameter(Sql);
                // A 2-D array is kept as it is, a single value becomes a 1x1 array, and a missing
                // argument gives null.
                object[,] parms = GetOptionalArrayParameter(Parameters);
                string strUpdateTableSql = GetOptionalStringParameter(UpdateTableSql);
                string strPostUpdate = GetOptionalStringParameter(PostUpdateSql);
                Range updateparms = null;
                // PostUpdateParameters is resolved from formula argument 8 only when a value was
                // actually supplied. Otherwise updateparms stays null and the submit receives an
                // empty address.
                if (!((PostUpdateParameters == null) || (PostUpdateParameters == ExcelMissing.Value) || (PostUpdateParameters == ExcelEmpty.Value) || (PostUpdateParameters == System.Type.Missing)))
                {
                    updateparms = GetParameterAsRange(8, worksheetname, formula, book, "XL3SQLAREA");
                }

                // Start finishing off setup
                object[,] arrFormulaBasedColumns = GetOptionalArrayParameter(FormulaBasedColumns);
                area.SetFormulaBaseColumns(arrFormulaBasedColumns);
                // OutputTotalRows, argument 10, is read as a range from the formula text, in the
                // same way as OutputRange.
                area.OutputRowCount = GetParameterAsRange(10, worksheetname, formula, book, "XL3SQLAREA");
                // StartRow is 1-based and becomes a 0-based offset. When it is omitted the default
                // 1 gives RowOffset 0, and StartRow 5 gives 4.
                area.RowOffset = GetOptionalIntParameter(StartRow, 1) - 1;

                // Begin processing the request
                var refreshMode = SQLAreaController.CheckAreaNeedsRunning(area, blnForceRequery, parms);

                // Work is queued when a submit is requested, even if the controller reports that
                // no refresh is needed.
                if (blnSubmit || refreshMode != SqlAreaRefreshType.None)
                {
                    if (book.QueryEngine.FirstPass)
                    {
                        if (!string.IsNullOrEmpty(ConnectionString))
                        {
                            if (!string.IsNullOrEmpty(strSql))
                            {
                                // Since we are executing Sql code, we create an InCell ChartFormulae for it so that
                                // we can extend the number of cells in a future cycle.
                                area.ConnectionString = ConnectionString;
                                area.SQL = strSql;
                                area.UpdateTableSql = strUpdateTableSql;

                                // The key comes from the sheet and the calling cell. Assigning by
                                // index replaces any closure already queued for this cell, so
                                // repeated calculations of one cell leave a single pending action.
                                string arrLoc = GetIncellChartKey(worksheetname, formulaCaller, true);

                                // The closure captures the locals from this call and runs later,
                                // outside this function. It uses refreshMode, parms and the ranges
                                // as they were at queue time.
                                book.InCellChartFormulae.PendingInsertions[arrLoc] = () =>
                                {
                                    // A submit needs all three conditions: the submit flag, an
                                    // area that has already run, and SendUpdates given as a cell
                                    // reference. A literal TRUE alone never submits.
                                    if (blnSubmit)
                                    {
                                        if (area.HasRun)
                                        {
                                            if (submitRange != null)
                                            {
                                                // Reset the submit flag.
                                                submitRange.Value = false;

                                                //Executing the submit updates done after the query is executed. 
                                                var controller = new SQLAreaController(area);

                                                // The post-update parameters travel as an address
                                                // string, or as an empty string when none were
                                                // given, and the completion callback does nothing.
                                                // The submit comes before the refresh in this
                                                // closure, so a requery in the same run follows the
                                                // submitted changes.
                                                controller.SubmitChanges(outputRange.Worksheet, strPostUpdate, updateparms == null ? "" : updateparms.GetAddress(), parms, () => { return; });
                                            }
                                        }
                                    }
                                    // refreshMode was captured when the action was queued; it
                                    // is None when the action was queued only to submit, and
                                    // then no requery runs.
                                    if (refreshMode != SqlAreaRefreshType.None)
                                    {
                                        // Hide the Excel Application whilst we update the workbook.
                                        using (new ExcelHideUpdate(Core.Application))
                                        {
                                            // The RunQuery cell is cleared only when it was given
                                            // as a reference, so a later calculation reads FALSE
                                            // from it.
                                            if (execRange != null)
                                                execRange.Value = false;
                                            var controller = new SQLAreaController(area);
                                            // The results are written at the output range's
                                            // address on its own worksheet, which may differ from
                                            // the caller's sheet.
                                            controller.OutputResults(refreshMode, outputRange.Worksheet, outputRange.GetAddress(), ConnectionString, strSql, parms);
                                        }
                                    }

                                };
                            }
                        }
                    }
                }

                // "OK" is returned whether or not anything was queued.
                return "OK";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Wraps a single value into a 1x1 array, so 5 becomes {{5}}. Only ExcelMissing gives null.
        /// An ExcelEmpty or a null input is wrapped as {{ExcelEmpty}} or {{null}}, and a range
        /// array is returned unchanged.
        /// </summary>
        private static object[,] GetOptionalArrayParameter(object Parameters)
        {
            object[,] parameters = Parameters as object[,];
            if (parameters == null && !(Parameters is ExcelMissing))
            {
                parameters = new object[,] { { Parameters } };
            }
            return parameters;
        }

        /// <summary>
        /// Takes the text of the given argument from the formula under functionName and evaluates
        /// it on the caller's worksheet. The argument must therefore be written in the formula as a
        /// reference.
        /// </summary>
        private static Range GetParameterAsRange(int ParameterIndex, string worksheetname, string formula, Workbook book, string functionName)
        {
            string local = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, functionName, ParameterIndex);
            return book.Worksheets[worksheetname].EvaluateRange(local);
        }

        /// <summary>
        /// Boolean.TryParse ignores case and surrounding spaces, so a literal "TRUE" in the formula
        /// sets the flag and returns null. Otherwise the flag is taken from the passed value only
        /// when Excel delivered a bool, so the number 1 gives false. The cell is returned only when
        /// the text resolved to an address.
        /// </summary>
        static Range GetTriggerParameter(int ParameterIndex, object Parameter, string worksheetname, string formula, Workbook book, out bool blnTrigger, string functionName)
        {
            var triggerParameter = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, functionName, ParameterIndex);
            blnTrigger = false;
            Worksheet sheet = null;
            Point location = Point.Empty;
            if (!Boolean.TryParse(triggerParameter, out blnTrigger))
            {
                var triggeredByRangeOrCellRef = GetAddressInfo(book, triggerParameter, worksheetname, out sheet, out location);
                if (Parameter is bool)
                    blnTrigger = (bool)Parameter;
                if (triggeredByRangeOrCellRef)
                    return sheet.Cells[location];
            }
            return null;
        }

        /// <summary>
        /// Runs a stored procedure with up to 27 positional parameters when the trigger is true.
        /// The call is queued as a FormulaAction that resets the trigger cell to false. Returns
        /// true when the call was queued or skipped, and an error value on exceptions.
        /// </summary>
        [ExcelFunction(
            IsMacroType = true,
            IsExceptionSafe = true,
            Category = "DorriliaXL",
            Description = "Run the specified Sql Proc if the first parameter is set to true"
            )]
        public static object XL3RunSqlProc(object ExecuteSql,
            object Connection,
            string ProcName,
            [Optional]
            [ExcelArgument(Name = "Parameter1", Description = "[Optional] Parameter Value")]
            object Parameter1,
            [Optional]
            [ExcelArgument(Name = "Parameter2", Description = "[Optional] Parameter Value")]
            object Parameter2,
            [Optional]
            [ExcelArgument(Name = "Parameter3", Description = "[Optional] Parameter Value")]
            object Parameter3,
            [Optional]
            [ExcelArgument(Name = "Parameter4", Description = "[Optional] Parameter Value")]
            object Parameter4,
            [Optional]
            [ExcelArgument(Name = "Parameter5", Description = "[Optional] Parameter Value")]
            object Parameter5,
            [Optional]
            [ExcelArgument(Name = "Parameter6", Description = "[Optional] Parameter Value")]
            object Parameter6,
            [Optional]
            [ExcelArgument(Name = "Parameter7", Description = "[Optional] Parameter Value")]
            object Parameter7,
            [Optional]
            [ExcelArgument(Name = "Parameter8", Description = "[Optional] Parameter Value")]
            object Parameter8,
            [Optional]
            [ExcelArgument(Name = "Parameter9", Description = "[Optional] Parameter Value")]
            object Parameter9,
            [Optional]
            [ExcelArgument(Name = "Parameter10", Description = "[Optional] Parameter Value")]
            object Parameter10,
            [Optional]
            [ExcelArgument(Name = "Parameter11", Description = "[Optional] Parameter Value")]
            object Parameter11,
            [Optional]
            [ExcelArgument(Name = "Parameter12", Description = "[Optional] Parameter Value")]
            object Parameter12,
            [Optional]
            [ExcelArgument(Name = "Parameter13", Description = "[Optional] Parameter Value")]
            object Parameter13,
            [Optional]
            [ExcelArgument(Name = "Parameter14", Description = "[Optional] Parameter Value")]
            object Parameter14,
            [Optional]
            [ExcelArgument(Name = "Parameter15", Description = "[Optional] Parameter Value")]
            object Parameter15,
            [Optional]
            [ExcelArgument(Name = "Parameter16", Description = "[Optional] Parameter Value")]
            object Parameter16,
            [Optional]
            [ExcelArgument(Name = "Parameter17", Description = "[Optional] Parameter Value")]
            object Parameter17,
            [Optional]
            [ExcelArgument(Name = "Parameter18", Description = "[Optional] Parameter Value")]
            object Parameter18,
            [Optional]
            [ExcelArgument(Name = "Parameter19", Description = "[Optional] Parameter Value")]
            object Parameter19,
            [Optional]
            [ExcelArgument(Name = "Parameter20", Description = "[Optional] Parameter Value")]
            object Parameter20,
            [Optional]
            [ExcelArgument(Name = "Parameter21", Description = "[Optional] Parameter Value")]
            object Parameter21,
            [Optional]
            [ExcelArgument(Name = "Parameter22", Description = "[Optional] Parameter Value")]
            object Parameter22,
            [Optional]
            [ExcelArgument(Name = "Parameter23", Description = "[Optional] Parameter Value")]
            object Parameter23,
            [Optional]
            [ExcelArgument(Name = "Parameter24", Description = "[Optional] Parameter Value")]
            object Parameter24,
            [Optional]
            [ExcelArgument(Name = "Parameter25", Description = "[Optional] Parameter Value")]
            object Parameter25,
            [Optional]
            [ExcelArgument(Name = "Parameter26", Description = "[Optional] Parameter Value")]
            object Parameter26,
            [Optional]
            [ExcelArgument(Name = "Parameter27", Description = "[Optional] Parameter Value")]
            object Parameter27
            )
        {
            try
            {
                // The license check comes before anything else, so an unlicensed call never reads
                // its caller or arguments.
                if (!AreQueryTableFunctionsAllowed())
                    return "#license!";

                string ConnectionString;
                TalmeVio.Data.Connection conn;
                TalmeVio.Data.RelationalConnection relconn;

                ExcelReference formulaCaller;
                string bookName;
                string worksheetname;
                string formula;

                // Get information about the caller
                GetCallerInfo(out formulaCaller, out bookName, out worksheetname, out formula);
                Workbook book = GetWorkbook(bookName);

                if (book == null)
                    return HandleBookIsUnknown(bookName, worksheetname, formulaCaller.ColumnFirst, formulaCaller.RowFirst);

                // The connection can arrive as a connection string or as a connection object, and
                // later either one is enough to go on.
                if (!TryGetRelationalCapableConnection(book, Connection, out ConnectionString, out conn, out relconn))
                    return "#con!";

                // The trigger argument is located under the function's own name; the reset cell
                // depends on this lookup finding argument 0.
                string triggerParameter = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, "XL3RUNSQLPROC", 0);

                bool blnForceRequery = false;
                Worksheet sheet = null;
                Point location = Point.Empty;
                // With a literal TRUE or FALSE in the formula, sheet stays null and location stays
                // empty, so the action has no cell to reset. Otherwise the flag comes from the
                // evaluated ExecuteSql value.
                if (!Boolean.TryParse(triggerParameter, out blnForceRequery)) {
                    GetAddressInfo(book, triggerParameter, worksheetname, out sheet, out location);
                    blnForceRequery = GetBoolParameterLooselyTyped(ExecuteSql);
                }
                if (blnForceRequery)
                {
                    if (book.QueryEngine.FirstPass)
                    {
                        if (!string.IsNullOrEmpty(ConnectionString) || conn != null)
                        {
                            if (!string.IsNullOrEmpty(ProcName))
                            {
                                // The parameters are extracted now, at calculation time, and the
                                // delegate captures them. The procedure sees the cell values as
                                // they were when it was queued.
                                List<object> parameters = ExtractSQLParameters(Parameter1, Parameter2, Parameter3, Parameter4, Parameter5, Parameter6, Parameter7, Parameter8, Parameter9, Parameter10, Parameter11, Parameter12, Parameter13, Parameter14, Parameter15, Parameter16, Parameter17, Parameter18, Parameter19, Parameter20, Parameter21, Parameter22, Parameter23, Parameter24, Parameter25, Parameter26, Parameter27);

                                // The reset fields pair the trigger cell with the value false. The
                                // procedure runs only when Action is invoked, not in this
                                // function.
                                var action = new FormulaAction()
                                {
                                    ResetWorksheet = sheet,
                                    ResetLocation = location,
                                    ResetValue = false,
                                    Action = delegate ()
                                    {
                                        SqlQueryController.Execute(WorkbookSet.DataEngine, ConnectionString, conn, relconn, ProcName, parameters);
                                    },
                                };
                                book.AddFormulaAction(action);

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
            // Also returned when the trigger is false or the connection or procedure name is
            // empty.
            return true;
        }

        /// <summary>
        /// Trailing missing arguments are trimmed and missing or empty ones in between become null.
        /// For example (1, missing, 3, missing, ...) gives FindLastIndex 2 and the list [1, null,
        /// 3]. When every argument is missing the index is -1 and the list is empty. A trailing
        /// ExcelEmpty is not trimmed and becomes null.
        /// </summary>
        private static List<object> ExtractSQLParameters(
            object Parameter1, 
            object Parameter2, 
            object Parameter3, 
            object Parameter4, 
            object Parameter5, 
            object Parameter6, 
            object Parameter7, 
            object Parameter8, 
            object Parameter9, 
            object Parameter10, 
            object Parameter11, 
            object Parameter12, 
            object Parameter13, 
            object Parameter14, 
            object Parameter15, 
            object Parameter16, 
            object Parameter17, 
            object Parameter18, 
            object Parameter19, 
            object Parameter20, 
            object Parameter21, 
            object Parameter22, 
            object Parameter23, 
            object Parameter24, 
            object Parameter25, 
            object Parameter26, 
            object Parameter27
            )
        {
            List<object> parameters = new List<object>(new object[] { Parameter1, Parameter2, Parameter3, Parameter4, Parameter5, Parameter6, Parameter7, Parameter8, Parameter9, Parameter10, Parameter11, Parameter12, Parameter13, Parameter14, Parameter15, Parameter16, Parameter17, Parameter18, Parameter19, Parameter20, Parameter21, Parameter22, Parameter23, Parameter24, Parameter25, Parameter26, Parameter27 });

            int lastItemIndex = parameters.FindLastIndex(o => o != ExcelDna.Integration.ExcelMissing.Value);
            parameters = parameters.Take(lastItemIndex + 1).ToList();

            parameters = parameters.Select(p => GetOptionalObjectParm(p)).ToList();

            // legacy code to support array formula passing a column vector, but that's not what we want here
            if (parameters.Count == 1 && parameters[0] is object[,] parameterColumn)
            {
                parameters.Clear();
                for (int row = 0; row < parameterColumn.GetLength(0); row++)
                {
                    object value = parameterColumn[row, 0];
                    if (value == ExcelMissing.Value || value == ExcelEmpty.Value)
                        value = null;
                    parameters.Add(value);
                }
            }

            return parameters;
        }




        /// <summary>
        /// Returns the JSON produced by the query engine for the source data. Returns #REF! when
        /// the source cannot be read as a data array.
        /// </summary>
        [ExcelFunction(
            IsMacroType = true,
            IsExceptionSafe = true,
            Category = "DorriliaXL",
            Description = "Turn source Excel range into a Json string"
            )]
        public static object XL3Jsonify(
            object SourceData,
            [Optional]
            [ExcelArgument(Name = "DataFilter", Description = "[Optional] Range of boolean to filter rows")]
            object DataFilter)
        {
            try
            {
                ExcelReference formulaCaller;
                string bookName;
                string worksheetname;
                string formula;

                // Get information about the caller
                GetCallerInfo(out formulaCaller, out bookName, out worksheetname, out formula);
                Workbook book = GetWorkbook(bookName);

                if (book == null)
                    return HandleBookIsUnknown(bookName, worksheetname, formulaCaller.ColumnFirst, formulaCaller.RowFirst);

                if (TryGetDataArray(SourceData, out object[,] oArray, true, true))
                {
                    // Missing and empty cells are set to null in place before the array goes to
                    // the engine.
                    ClearOptionalObjectParm(oArray);

                    // An omitted DataFilter gives null, which means no filter. A single value
                    // becomes a 1x1 filter.
                    object[,] oDataFilter = GetOptionalArrayParameter(DataFilter);
                    if (oDataFilter != null)
                        ClearOptionalObjectParm(oDataFilter);

                    return book.QueryEngine.XL3Jsonify(oArray, oDataFilter);
                }

            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
            // Reached only when TryGetDataArray fails, since every other path returns earlier.
            return ExcelError.ExcelErrorRef;
        }



        /// <summary>
        /// Returns a translation of the term from the given dictionary through a connection. There
        /// is no trigger, so the lookup runs on every calculation of the cell.
        /// </summary>
        [ExcelFunction(
            IsMacroType = true,
            IsExceptionSafe = true,
            Category = "DorriliaXL",
            Description = "return translation from connection"
            )]
        public static object XL3Translate(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")]
            object oConnectionID,
            [ExcelArgument(Name = "Dictionary", Description = "Dictionary to lookup")]
            object dictionary,
            [ExcelArgument(Name = "Term", Description = "Term to lookup")]
            object term
            )
        {
            try
            {
                ExcelReference formulaCaller;
                string bookName;
                string worksheetname;
                string formula;
                // Get information about the caller
                GetCallerInfo(out formulaCaller, out bookName, out worksheetname, out formula);
                Workbook book = GetWorkbook(bookName);

                if (book == null)
                    return HandleBookIsUnknown(bookName, worksheetname, formulaCaller.ColumnFirst, formulaCaller.RowFirst);

                string strDictionary = GetStringParameter(dictionary);
                string strTerm = GetStringParameter(term);
                // The connection argument is an integer id used as the index into the workbook's
                // connections. A null entry gives "#con!".
                int iConnectionID = GetIntParameter(oConnectionID);

                var conn = book.Connections[iConnectionID];
                if (conn == null)
                    return "#con!";

                // The culture stays null when no Excel display culture is set, and that null is
                // passed on to the engine.
                string culture = null;
                if (WorkbookSet.ExcelDisplayCulture != null)
                    culture = WorkbookSet.ExcelDisplayCulture.ToString();
                return book.QueryEngine.XL3Translate(conn, strDictionary, strTerm, culture);

            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }

        }

        /// <summary>
        /// Like XL3RunSqlProc, but with up to ten name and value pairs in place of positional
        /// parameters. A stored-procedure instruction is built at calculation time and queued for
        /// later execution.
        /// </summary>
        [ExcelFunction(
            IsMacroType = true,
            IsExceptionSafe = true,
            Category = "DorriliaXL",
            Description = "Run the specified Sql Proc if the first parameter is set to true"
            )]
        public static object XL3RunSqlProc2(object ExecuteSql,
            object Connection,
            string ProcName,
             [Optional]
            [ExcelArgument(Name = "Parameter1Name", Description = "[Optional] Parameter 1 Value")]
            object Parameter1Name,
             [Optional]
            [ExcelArgument(Name = "Parameter1Value", Description = "[Optional] Parameter 1 Value")]
            object Parameter1Value,
            [Optional]
            [ExcelArgument(Name = "Parameter2Name", Description = "[Optional] Parameter 2 Value")]
            object Parameter2Name,
             [Optional]
            [ExcelArgument(Name = "Parameter2Value", Description = "[Optional] Parameter 1 Value")]
            object Parameter2Value,
                 [Optional]
            [ExcelArgument(Name = "Parameter3Name", Description = "[Optional] Parameter 3 Value")]
            object Parameter3Name,
             [Optional]
            [ExcelArgument(Name = "Parameter3Value", Description = "[Optional] Parameter 1 Value")]
            object Parameter3Value,
                 [Optional]
            [ExcelArgument(Name = "Parameter4Name", Description = "[Optional] Parameter 4 Value")]
            object Parameter4Name,
             [Optional]
            [ExcelArgument(Name = "Parameter4Value", Description = "[Optional] Parameter 1 Value")]
            object Parameter4Value,
                 [Optional]
            [ExcelArgument(Name = "Parameter5Name", Description = "[Optional] Parameter 5 Value")]
            object Parameter5Name,
             [Optional]
            [ExcelArgument(Name = "Parameter5Value", Description = "[Optional] Parameter 1 Value")]
            object Parameter5Value,
                 [Optional]
            [ExcelArgument(Name = "Parameter6Name", Description = "[Optional] Parameter 6 Value")]
            object Parameter6Name,
             [Optional]
            [ExcelArgument(Name = "Parameter6Value", Description = "[Optional] Parameter 1 Value")]
            object Parameter6Value,
                 [Optional]
            [ExcelArgument(Name = "Parameter7Name", Description = "[Optional] Parameter 7 Value")]
            object Parameter7Name,
             [Optional]
            [ExcelArgument(Name = "Parameter7Value", Description = "[Optional] Parameter 1 Value")]
            object Parameter7Value,
                 [Optional]
            [ExcelArgument(Name = "Parameter8Name", Description = "[Optional] Parameter 8 Value")]
            object Parameter8Name,
             [Optional]
            [ExcelArgument(Name = "Parameter8Value", Description = "[Optional] Parameter 1 Value")]
            object Parameter8Value,
                 [Optional]
            [ExcelArgument(Name = "Parameter9Name", Description = "[Optional] Parameter 9 Value")]
            object Parameter9Name,
             [Optional]
            [ExcelArgument(Name = "Parameter9Value", Description = "[Optional] Parameter 1 Value")]
            object Parameter9Value,
                 [Optional]
            [ExcelArgument(Name = "Parameter10Name", Description = "[Optional] Parameter 10 Value")]
            object Parameter10Name,
             [Optional]
            [ExcelArgument(Name = "Parameter10Value", Description = "[Optional] Parameter 1 Value")]
            object Parameter10Value
            )
        {
            try
            {
                if (!AreQueryTableFunctionsAllowed())
                    return "#license!";

                string ConnectionString;
                TalmeVio.Data.Connection conn;
                TalmeVio.Data.RelationalConnection relconn;

                ExcelReference formulaCaller;
                string bookName;
                string worksheetname;
                string formula;

                // Get information about the caller
                GetCallerInfo(out formulaCaller, out bookName, out worksheetname, out formula);
                Workbook book = GetWorkbook(bookName);

                if (book == null)
                    return HandleBookIsUnknown(bookName, worksheetname, formulaCaller.ColumnFirst, formulaCaller.RowFirst);

                if (!TryGetRelationalCapableConnection(book, Connection, out ConnectionString, out conn, out relconn))
                    return "#con!";

                // The trigger is found as in XL3RunSqlProc, under this function's own name, so both
                // functions share the trigger handling.
                string triggerParameter = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, "XL3RUNSQLPROC2", 0);

                bool blnForceRequery = false;
                Worksheet sheet = null;
                Point location = Point.Empty;
                // As in XL3RunSqlProc, a literal trigger leaves no reset cell, and a reference
                // takes the flag from the evaluated ExecuteSql value.
                if (!Boolean.TryParse(triggerParameter, out blnForceRequery))
                {
                    GetAddressInfo(book, triggerParameter, worksheetname, out sheet, out location);
                    blnForceRequery = GetBoolParameterLooselyTyped(ExecuteSql);
                }
                if (blnForceRequery)
                {
                    if (book.QueryEngine.FirstPass)
                    {
                        if (!string.IsNullOrEmpty(ConnectionString) || conn != null)
                        {
                            if (!string.IsNullOrEmpty(ProcName))
                            {
                                // The two arrays are parallel, so index i pairs name i with value
                                // i.
                                object[] parameterNames = new object[] {  Parameter1Name, Parameter2Name, Parameter3Name, Parameter4Name, Parameter5Name, Parameter6Name, Parameter7Name, Parameter8Name, Parameter9Name, Parameter10Name  };
                                object[] parameterValues = new object[] { Parameter1Value,Parameter2Value,Parameter3Value,Parameter4Value,Parameter5Value,Parameter6Value,Parameter7Value,Parameter8Value,Parameter9Value,Parameter10Value };

                                var proc = new TalmeVio.Data.Access.StoredProcedureInstruction { CommandType = System.Data.CommandType.StoredProcedure, ProcedureName = ProcName };
                                for(int i=0;i < parameterNames.Length;i++)
                                {
                                    string name = GetOptionalStringParameter( parameterNames[i]);
                                    // A pair is added only when its name is non-empty, so a value
                                    // with no name is dropped. A missing value becomes null, and
                                    // an array value has its missing and empty cells set to null.
                                    // Names and values are appended together, which keeps them at
                                    // matching positions. ParameterValues is cast to List<object>
                                    // so that it can be appended to.
                                    if (! name.IsNullOrEmpty() )
                                    {
                                        object value = GetOptionalObjectParm(parameterValues[i]);
                                        if( value is object[,] )
                                            ClearOptionalObjectParm((object[,])value);

                                        proc.ParameterNames.Add(name);
                                        ((List<object>)proc.ParameterValues).Add(value);
                                    }
                                }

                                var action = new FormulaAction()
                                {
                                    ResetWorksheet = sheet,
                                    ResetLocation = location,
                                    ResetValue = false,
                                    Action = delegate ()
                                    {
                                        // The instruction is complete before queuing, and the
                                        // delegate only runs it.
                                        SqlQueryController.Execute(WorkbookSet.DataEngine, ConnectionString, conn, relconn, proc);
                                    },
                                };
                                book.AddFormulaAction(action);

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
            return true;
        }

        /// <summary>
        /// Adds the name only when it is non-empty after optional-string handling.
        /// </summary>
        static void TryAddTableName(string tblName, List<string> tableNames)
        {
            string strTableName = GetOptionalStringParameter(tblName);
            if (!String.IsNullOrEmpty(strTableName))
                tableNames.Add(strTableName);
        }

        static bool AreQueryTableFunctionsAllowed()
        {
            // The result comes straight from the workbook set's license check. Both procedure
            // functions call this before doing any other work.
            return WorkbookSet.LicenseCheck.CanUseQueryTables;
        }

        /// <summary>
        /// Uses the calling workbook. When that workbook is unknown it returns false with a null
        /// query table, and otherwise the lookup is left to the workbook.
        /// </summary>
        static bool TryGetQueryTable(string sheetName, string queryTableName, out QueryTable queryTable)
        {
            ExcelReference formulaCaller;
            string bookName;
            string worksheetname;

            GetCallerInfo(out formulaCaller, out bookName, out worksheetname);
            Workbook book = GetWorkbook(bookName);

            if (book == null)
            {
                queryTable = null;
                return false;
            }

            return book.TryGetQueryTable(sheetName, queryTableName, out queryTable);
        }

        /// <summary>
        /// Refreshes with true. Any exception is logged, its message is returned through error, and
        /// false comes back instead of the exception.
        /// </summary>
        static bool TryRefreshQueryTable(QueryTable queryTable, out string error)
        {
            try
            {
                queryTable.Refresh(true);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                ServiceProvider.Current.GetInstance<TalmeVioLogger>().Error(ex, nameof(TryRefreshQueryTable));
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Turns ExcelMissing and ExcelEmpty into null and returns every other value unchanged,
        /// including arrays, whose cells are not touched.
        /// </summary>
        private static object GetOptionalObjectParm(object oParm)
        {
            if (oParm == ExcelMissing.Value || oParm == ExcelEmpty.Value)
            {
                return null;
            }
            return oParm;
        }

        /// <summary>
        /// Works in place on the caller's array using its real bounds, so arrays with non-zero
        /// lower bounds are handled too. Only missing and empty markers change, and each becomes
        /// null.
        /// </summary>
        private static void ClearOptionalObjectParm(object[,] oParm)
        {
            int iRowStart = oParm.GetLowerBound(0);
            int iRowEnd = oParm.GetUpperBound(0);
            int iColStart = oParm.GetLowerBound(1);
            int iColEnd = oParm.GetUpperBound(1);

            for (int iRow = iRowStart; iRow <= iRowEnd; iRow++)
            {
                for (int iCol = iColStart; iCol <= iColEnd; iCol++)
                {
                    if (oParm[iRow, iCol] == ExcelMissing.Value || oParm[iRow, iCol] == ExcelEmpty.Value)
                    {
                        oParm[iRow, iCol] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Gives the same in-place result as ClearOptionalObjectParm through GetOptionalObjectParm.
        /// Any input that is not a 2-D array is left as it is.
        /// </summary>
        private static void ClearOptionalParms(object oParm)
        {
            if (oParm is object[,])
            {
                object[,] o2Dim = (object[,])oParm;
                for (int iRow = o2Dim.GetLowerBound(0); iRow <= o2Dim.GetUpperBound(0); iRow++)
                {
                    for (int iCol = o2Dim.GetLowerBound(1); iCol <= o2Dim.GetUpperBound(1); iCol++)
                    {
                        o2Dim[iRow, iCol] = GetOptionalObjectParm(o2Dim[iRow, iCol]);
                    }
                }
            }
        }
    }
}
#pragma warning restore 1591
