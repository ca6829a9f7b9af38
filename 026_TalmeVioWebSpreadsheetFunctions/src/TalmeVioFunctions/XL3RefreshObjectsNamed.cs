/*
 * Spreadsheet function that, on the first calculation pass and when argument 0 is TRUE, schedules
 * a formula action to refresh the workbook's named objects listed in arguments 1 onward. The
 * action records the current sheet name, argument 0's text as parsed from the local formula, and
 * ResetValue false, and it is handed to the runtime through AddFormulaAction. The cell returns
 * FALSE whenever nothing is scheduled, including on later passes and in metadata-only mode.
 * Exceptions are logged at verbose level and give #N/A.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    class XL3RefreshObjectsNamed : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // FirstPass and MetadataOnly are tested before CheckForErrors, so later passes
                // return FALSE without validating anything.
                if (!FuncRuntime.FirstPass || FuncRuntime.MetadataOnly || !CheckForErrors(arguments, result))
                {
                    result.Logical = false;
                    return;
                }

                if (!CheckMandatoryArguments(arguments, result, new[] { 0 }, new[] { ValueType.Logical }))
                {
                    result.Logical = false;
                    return;
                }

                List<string> names = new List<string>();

                // Names are gathered before the trigger test, and null or empty strings are
                // dropped. For example, "A", "" and "B" give [A, B].
                for (int nArg = 1; nArg < arguments.Count; nArg++)
                {
                    string name = GetStringValue(arguments[nArg]);
                    if (!string.IsNullOrEmpty(name))
                        names.Add(name);
                }


                // A FALSE trigger returns FALSE without scheduling anything.
                if (!arguments[0].Logical)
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
                        // The lambda captures the names list. The refresh happens when the runtime
                        // runs the action, not during this evaluation.
                        FuncRuntime.Workbook.RefreshNamedObjects(names);
                    }
                };

                FuncRuntime.AddFormulaAction(arguments, action);
                if (RaiseEvents)
                    FuncRuntime.SignalFunctionCalled(this, arguments);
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
        internal XL3RefreshObjectsNamed(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3RefreshObjectsNamed", Volatility.Volatile, ValueType.Logical)
        {
        }
    }
}
