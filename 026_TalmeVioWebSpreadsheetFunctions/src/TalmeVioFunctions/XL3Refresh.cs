/*
 * Refreshes an in-cell chart identified by a GUID, then echoes the request back as text. Argument
 * 0 is a type string and argument 1 is a GUID string. Only the exact type "incellobject" starts a
 * refresh, but the echo is written for any type. A missing or non-text first argument gives empty
 * text, and any exception gives #N/A.
 */
using System;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3Refresh : XL3FunctionBase
    {
        protected override void EvaluateImpl (IArguments arguments, IValue result)
        {
            try
            {
                // The result is empty text, not an error.
                if (arguments.Count < 1 || arguments[0].Type != ValueType.Text)
                {
                    result.Text = "";
                    return;
                }

                string type = arguments[0].Text;
                // Text that is not a valid GUID makes the Guid constructor throw, which ends in
                // #N/A.
                var id      = new Guid (arguments[1].Text);
                // The comparison is ordinal and case-sensitive, so "InCellObject" is echoed but
                // triggers no refresh.
                if (type == "incellobject")
                {
                    FuncRuntime.Workbook.RefreshInCellChart (id);
                }

                // For example: "incellobject - " followed by the GUID in its default hyphenated
                // lowercase form.
                result.Text = type + " - " + id.ToString ();
            }
            catch (Exception ex)
            {
                Logger.Verbose (ex, "Exception in function {Name}", Name);
                result.Error = ValueError.NA;
            }
        }

        #region Construction
        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="FuncRuntime">the owner</param>
        /// <param name="Prefix">Function name prefix</param>
        internal XL3Refresh (FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + nameof(XL3Refresh), Volatility.Invariant, ValueType.Number)
        {
        }
        #endregion
    }
}
