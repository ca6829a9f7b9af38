/*
 * Spreadsheet function that queues the SQL text in argument 2 to run against a connection resolved
 * from argument 1 by TryGetConnectionString. It queues only when argument 0 is TRUE. The statement
 * runs inside an action registered with AddSecondPassFormulaAction rather than during evaluation,
 * and the cell returns TRUE when queued and FALSE otherwise. Arguments from index 3 are read as a
 * workbook/query-table pair when exactly five arguments name an existing query table, and
 * otherwise as a list of table names. That choice decides which signal is raised. Metadata-only
 * mode returns FALSE, and exceptions give #N/A.
 */
using System;
using System.Collections.Generic;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    class XL3RunSql : XL3SqlFunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (FuncRuntime.MetadataOnly || !CheckForErrors(arguments, result))
                {
                    result.Logical = false;
                    return;
                }

                if (!CheckMandatoryArguments(arguments, result, new[] { 0, 2 }, new[] { ValueType.Logical, ValueType.Text }))
                {
                    result.Logical = false;
                    return;
                }

                if (!CheckOptionalArguments(arguments, result, new[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, new[] { ValueType.Text, ValueType.Text }))
                {
                    result.Logical = false;
                    return;
                }

                bool updateOk = arguments[0].Logical;
                string connstr;
                TalmeVio.Data.Connection conn;
                RelationalConnection relconn;
                // When no connection string can be resolved, the helper writes the result and no
                // FALSE is set here.
                if (!TryGetConnectionString(arguments, 1, result, out connstr, out conn, out relconn))
                    return;
                var sql = arguments[2].Text;

                // Both readings start empty, and hasQueryTableName records which one was taken.
                var dimensionName = (string)null;
                var dimensionHierarchyName = (string)null;
                var tableNames = (List<string>)null;
                var hasQueryTableName = false;

                // Argument[3] is either:
                // 1. WebApp with 6 arguments 
                //    observing:   token, condxname, sql, wb_name, wb_sheet, qt_name
                // 2. version 2.0.4 of Base, which did support weird 5-argument format where 
                //    observing:   token, condxname, sql, wb_name, qt_name
                //    It was always highly unstructured and no new clients are designed for this case
                // 3. Excel and Android client with multi-argument table names
                //    observing:   token, condxname, sql, table1, table2, table3, table4
                if (arguments.Count == 5)
                {
                    dimensionName = arguments[3].Text;          // wb_name
                    dimensionHierarchyName = arguments[4].Text; // qt_name
                    QueryTable qt;
                    // If TryGetQueryTable finds nothing, the two texts fall through and are
                    // treated as table names below. For example, five arguments ending in "Book"
                    // and "QT1" that match no query table give the list [Book, QT1].
                    hasQueryTableName = FuncRuntime.Workbook.TryGetQueryTable(dimensionName, dimensionHierarchyName, out qt);
                }

                // Empty texts are skipped, and an empty list becomes null. So a call with only
                // three arguments signals nothing.
                if (!hasQueryTableName)
                {
                    dimensionHierarchyName = null;
                    dimensionName = null;
                    tableNames = new List<string>();
                    for (int nArg = 3; nArg < arguments.Count; nArg++)
                        if (!string.IsNullOrEmpty(arguments[nArg].Text))
                            tableNames.Add(arguments[nArg].Text);
                    if (tableNames.Count == 0)
                        tableNames = null;
                }

                // Arguments are parsed before this test, but a FALSE trigger returns FALSE and
                // queues nothing.
                if (!updateOk)
                {
                    result.Logical = false;
                    return;
                }

                string resetCellLocal = FuncRuntime.ParseFormulaLocalArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 0);
                var action = new FormulaActionArgs()
                {
                    ResetWorksheet = arguments.CurrentWorksheet.Name,
                    ResetLocation = resetCellLocal,
                    ResetValue = false,
                    Action = () =>
                    {
                        // The lambda captures connstr, conn, relconn and sql, and execution waits
                        // for the second pass.
                        SqlQueryController.Execute(FuncRuntime.DataEngine, connstr, conn, relconn, sql);
                    }
                };

                FuncRuntime.AddSecondPassFormulaAction(arguments, action);
                if (RaiseEvents)
                {
                    if (hasQueryTableName)
                    {
                        object res = null;
                        // The pair goes in as the connection and table names, with the remaining
                        // slots null and the reply ignored.
                        FuncRuntime.SignalQueryTableFunctionCalled(this, arguments, dimensionName, dimensionHierarchyName, null, null, null, ref res);
                    }
                    else if (tableNames != null && tableNames.Count > 0)
                        FuncRuntime.SignalTableFunctionCalled(this, arguments, tableNames);
                }

                // TRUE means the statement was queued. The try block here cannot catch failures of
                // the deferred statement, because it runs later.
                result.Logical = true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Verbose(ex, "Exception in function {Name}", this.Name);
                result.Error = ValueError.NotAvailable;
            }
        }

        /// <summary>
        /// Creates an instance of the function
        /// </summary>
        /// <param name="FuncRuntime">Function runtime engine</param>
        /// <param name="Prefix">The name prefix for the function</param>
        internal XL3RunSql(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3RunSql", Volatility.Volatile, ValueType.Logical)
        {
        }
    }
}
