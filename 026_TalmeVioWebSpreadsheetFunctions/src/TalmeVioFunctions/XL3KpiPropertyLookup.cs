/*
 * Reads a KPI property as a string, then tries to turn it into a cell number. Argument 0 names the
 * connection, arguments 1 and 2 are text, and optional argument 3 is a logical. When argument 3 is
 * true or absent, the string is tried first as a double and then as a date. A date becomes an OLE
 * Automation serial number, and its cell is registered with the runtime for number formatting.
 * Anything else, or any string when argument 3 is false, is returned as text. Exceptions leave an
 * empty cell rather than an error.
 */
using System;
using TalmeVio.Data.Access;
using TalmeVio.Extensions;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3KpiPropertyLookup : XL3FunctionBase
    {
        /// <summary>
        /// Evaluates the function
        /// </summary>
        /// <param name="arguments">the arguments</param>
        /// <param name="result">the result</param>
        protected override void EvaluateImpl (IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors (arguments, result))
                {
                    return;
                }
                if (!TryGetConnectionID (arguments, result, out int ConnectionID))
                {
                    return;
                }
                if (!CheckMandatoryArguments (arguments, result, new [] { 1, 2 }, new[] { ValueType.Text, ValueType.Text }))
                {
                    return;
                }
                // Argument 3 is optional, but when present it must be a logical.
                if (!CheckOptionalArguments (arguments, result, new [] { 3 }, new[] { ValueType.Logical }))
                {
                    return;
                }
                string strVal = Queries.GetKpiProp (ConnectionID, arguments[1].Text, arguments[2].Text);
                // A missing argument 3 defaults to true, so numeric conversion is on unless the
                // caller turns it off.
                bool blnReturnNumbers = arguments.Count > 3 ? GetBoolValue (arguments[3]) : true;
                // The number parse is tried first, so a string such as "12.5" becomes 12.5 and is
                // never treated as a date. Both parses use the current culture.
                if (blnReturnNumbers && double.TryParse (strVal, out double dblVal))
                {
                    result.Number = dblVal;
                }
                else if (blnReturnNumbers && DateTime.TryParse (strVal, out DateTime _dt))
                {
                    result.Number = _dt.ToOADate ();
                    // The date value and the cell position are handed to the runtime so that the
                    // serial number can be shown in a date format.
                    FuncRuntime.AddNumberFormatCell (arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow, _dt);
                }
                else
                {
                    // This is reached when conversion is off or when neither parse succeeds.
                    result.Text = strVal;
                }
                // Special functions used by code
                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled (this, arguments);
                }
            }
            catch (Exception ex)
            {
                Logger.Verbose (ex, "Exception in function {Name}", Name);
                // Unlike most of its siblings, this function clears the cell to empty text on an
                // exception instead of showing #N/A.
                result.Text = "";
            }
        }

        #region Construction
        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="FuncRuntime">the owner</param>
        /// <param name="Prefix">Function name prefix</param>
        internal XL3KpiPropertyLookup (FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + nameof(XL3KpiPropertyLookup), Volatility.Invariant, ValueType.Number)
        {
        }
        #endregion
    }
}
