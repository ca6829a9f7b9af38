/*
 * Spreadsheet function that queues a call to the stored procedure named by argument 2, on the
 * connection resolved from argument 1. It queues only when argument 0 is TRUE, and the call runs
 * as a second-pass formula action. Parameters come from argument 3 read as an area when exactly
 * four arguments are given, and otherwise from each argument from index 3 on. The cell returns
 * TRUE when the call is queued, FALSE when it is not or in metadata-only mode, and #N/A after an
 * exception.
 */
using System;
using System.Collections.Generic;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.Controller;
using TalmeVio.Data;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    class XL3RunSqlProc : XL3SqlFunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Metadata-only mode returns FALSE before any argument check runs.
                if (FuncRuntime.MetadataOnly || !CheckForErrors(arguments, result, true /*allow wildcard*/))
                {
                    result.Logical = false;
                    return;
                }

                if (!CheckMandatoryArguments(arguments, result, new[] { 0, 2 }, new[] { ValueType.Logical, ValueType.Text }))
                {
                    result.Logical = false;
                    return;
                }

                bool updateOk = arguments[0].Logical;
                string connstr;
                TalmeVio.Data.Connection conn;
                RelationalConnection relconn;
                // On a failed lookup the helper has already written the result, so no FALSE is
                // written here.
                if (!TryGetConnectionString(arguments, 1, result, out connstr, out conn, out relconn))
                    return;

                string proc = arguments[2].Text;
                var parameters = new List<object>();

                // With exactly four arguments, argument 3 is read as an area and only column 0 of
                // each row is used. For example, a 3x2 range yields three parameters taken from
                // its first column.
                if (arguments.Count == 4)
                {
                    object[,] paramArray = XL3SqlArea.GetParameters(arguments, 3);
                    for (int row = 0; row < paramArray.GetLength(0); row++)
                    {
                        object param = paramArray[row, 0];
                        parameters.Add(param);
                    }
                }
                else
                {
                    // Otherwise each argument is one parameter, converted by GetObjectValue. With
                    // only three arguments the list stays empty.
                    for (int nPrmArg = 3; nPrmArg < arguments.Count; nPrmArg++)
                        parameters.Add(GetObjectValue(arguments[nPrmArg]));
                }

                // A FALSE trigger returns FALSE after parsing, so nothing is queued.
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
                        // The lambda captures the procedure name and the parameters list built
                        // above. It runs only when the runtime executes the second pass.
                        SqlQueryController.Execute(FuncRuntime.DataEngine, connstr, conn, relconn, proc, parameters);
                    }
                };

                FuncRuntime.AddSecondPassFormulaAction(arguments, action);
                if (RaiseEvents)
                    FuncRuntime.SignalFunctionCalled(this, arguments);

                // TRUE reports that the call was queued, not that the procedure succeeded.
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
        internal XL3RunSqlProc(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3RunSqlProc", Volatility.Volatile, ValueType.Logical)
        {
        }
    }
}
