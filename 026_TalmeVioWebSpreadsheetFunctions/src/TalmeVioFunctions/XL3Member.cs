/*
 * Resolves an item name to a member within one or more hierarchies. Argument 0 is the connection,
 * argument 1 is the item name, and every argument from index 2 on names a hierarchy. The hierarchy
 * list is gathered and checked before the usual error checks. The query's text result goes into
 * the cell. When events are on and the workbook's CheckLeafMembers is set, the signal carries the
 * member's leaf flag. Any exception shows "#mem!".
 */
using System;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.Extensions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    /// <summary>
    /// Resolves a member by name within a list of hierarchies.
    /// </summary>
    internal class XL3Member : XL3FunctionBase
    {
        protected override void EvaluateImpl (IArguments arguments, IValue result)
        {
            try
            {
                // At least one hierarchy argument is required after the connection and the item
                // name.
                if (arguments.Count < 3)
                {
                    result.Text = "#args!";
                    return;
                }

                // Get list of hierarchies to check
                string[] hierarchies = GetAllStrings (arguments, 2, arguments.Count - 1, false);
                // A null or empty hierarchy list gives "#err!" before any other check runs.
                if (hierarchies == null || hierarchies.Length == 0)
                {
                    result.Text = "#err!";
                    return;
                }

                // The error check is given the extra values 0 and 1 here, unlike the plain form
                // used by the other functions.
                if (!CheckForErrors (arguments, result, 0, 1))
                {
                    return;
                }

                if (!TryGetConnectionID (arguments, result, out int ConnectionID))
                {
                    return;
                }

                if (!CheckMandatoryArguments (arguments, result, new[] { 1 }, new[] { ValueType.Text }))
                {
                    return;
                }

                string strItemName  = arguments[1].Text;

                // The leaf flag is always filled in, but it is only used below.
                result.Text         = Queries.GetMember (GetCaller (arguments), ConnectionID, strItemName, hierarchies, out bool IsLeaf);
                // The leaf flag is sent only when the workbook asks for leaf checks; otherwise the
                // plain signal is used.
                if (RaiseEvents)
                {
                    // Optional leaf member check?
                    if (FuncRuntime.Workbook.CheckLeafMembers)
                        FuncRuntime.SignalFunctionCalled (this, arguments, IsLeaf);
                    else
                        FuncRuntime.SignalFunctionCalled (this, arguments);
                }
            }
            catch (Exception ex)
            {
                Logger.Verbose (ex, "Exception in function {Name}", Name);
                // An exception shows the "#mem!" text, not #N/A.
                result.Text = "#mem!";
            }
        }

        #region Construction

        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="FuncRuntime">the owner</param>
        /// <param name="Prefix">Function name prefix</param>
        internal XL3Member (FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + nameof(XL3Member), Volatility.Invariant, ValueType.Text)
        {
        }

        #endregion Construction
    }
}
