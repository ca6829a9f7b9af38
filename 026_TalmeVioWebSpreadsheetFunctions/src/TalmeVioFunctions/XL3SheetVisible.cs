/*
 * Shows or hides a worksheet from a formula and returns the visibility it applied as a logical
 * value. Argument 0 is required and must be a boolean or a string that bool.Parse accepts.
 * Argument 1 optionally names the sheet and defaults to the calling sheet.
 */
#region AutoRefactored

using System;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

#endregion

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    #region Using Directives

    #endregion

    class XL3SheetVisible : XL3FunctionBase
    {
        #region Constructors

        internal XL3SheetVisible(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3SheetVisible", Volatility.NonVolatile, ValueType.Logical)
        {
        }

        #endregion

        #region Protected Methods

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // With no arguments the cell shows the text #args! rather than an error value.
                if (arguments.Count == 0)
                {
                    result.Text = "#args!";
                    return;
                }

                object visible = GetObjectValue(arguments[0]);

                int[] indexes = { 1 };
                ValueType[] types = { ValueType.Text };
                if (!CheckOptionalArguments(arguments, result, indexes, types))
                {
                    return;
                }

                bool vis;
                if (visible is bool)
                {
                    vis = (bool)visible;
                }
                else if (visible is string)
                {
                    // bool.Parse accepts only true or false, ignoring case and surrounding white
                    // space; any other text throws and ends as #VALUE!.
                    vis = bool.Parse((string)visible);
                }
                else
                {
                    // Numbers and other types are rejected, so 1 or 0 give #VALUE! instead of a
                    // visibility.
                    throw new ArgumentException("Invalid visibility.");
                }

                // Argument 1 is used only when exactly two arguments are passed.
                string worksheet = arguments.Count == 2 ? arguments[1].Text : arguments.CurrentWorksheet.Name;
                FuncRuntime.SetSheetVisible(worksheet, vis);

                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled(this, arguments);
                }
                // The result is set last, so if SetSheetVisible throws the cell gets #VALUE!
                // instead.
                result.Logical = vis;
            }
            catch (Exception e)
            {
                Logger.Verbose(e, "Exception in function {Name}", Name);
                result.Error = ValueError.Value;
            }
        }

        #endregion
    }
}
