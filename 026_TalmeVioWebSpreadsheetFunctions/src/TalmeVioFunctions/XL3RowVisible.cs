/*
 * Spreadsheet function that shows or hides the row holding the formula, using the flag produced by
 * the base class's CheckArguments, and returns that flag. If the check fails, the helper is left
 * to write the result. Exceptions are logged at verbose level and put the text "#err!" in the
 * cell.
 */
using System;
using SpreadsheetGear.CustomFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    class XL3RowVisible : XL3ColumnRowVisible
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                bool bVisible;

                if (!CheckArguments(arguments, result, out bVisible)) return;

                // The row is always the calling cell's CurrentRow on CurrentWorksheet, never a row
                // passed as an argument.
                FuncRuntime.SetRowVisible(arguments.CurrentWorksheet, arguments.CurrentRow, bVisible);

                if (RaiseEvents)
                    FuncRuntime.SignalFunctionCalled(this, arguments);

                // The cell echoes the visibility that was just applied.
                result.Logical = bVisible;
            }
            catch (Exception ex)
            {
                Serilog.Log.Verbose(ex, "Exception in function {Name}", this.Name);
                result.Text = "#err!";
            }
        }

        /// <summary>
        /// Creates an instance of the function
        /// </summary>
        /// <param name="FuncRuntime">Function runtime engine</param>
        /// <param name="Prefix">The name prefix for the function</param>
        internal XL3RowVisible(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix, "XL3RowVisible")
        {
        }
    }
}
