/*
 * Moves from a member to a related member and shows that member's caption. TryGetArguments
 * validates and unpacks the connection, the hierarchy, item and shift texts, an optional count,
 * and a filter tuple. GetMemberNavigate then performs the move. An empty caption or any exception
 * shows "#mem!".
 */
using System;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3MemberNavigate : XL3FunctionBase
    {
        protected override void EvaluateImpl (IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors (arguments, result))
                {
                    return;
                }
                if (!TryGetArguments (arguments, result, out int ConnectionID, out string Hier, out string Item, out string Shift, out int? Count, out string[] hiers, out string[] mems))
                {
                    return;
                }
                // If the query returns null, reading Caption throws, and the catch below shows
                // "#mem!".
                var member = Queries.GetMemberNavigate (GetCaller (arguments), ConnectionID, Hier, Item, Shift, Count, hiers, mems);
                string strCaption = member.Caption;

                // Both a null and an empty caption are shown as "#mem!".
                if (String.IsNullOrEmpty (strCaption))
                {
                    result.Text = "#mem!";
                }
                else
                {
                    result.Text = strCaption;
                }

                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled (this, arguments);
                }
            }
            catch (Exception ex)
            {
                Logger.Verbose (ex, "Exception in function {Name}", Name);
                result.Text = "#mem!";
            }
        }

        /// <summary>
        /// The outputs are first set to defaults so that every early return leaves them assigned,
        /// as C# requires for out parameters. Argument layout: 0 is the connection; 1, 2 and 3 are
        /// hierarchy, item and shift, all text; 4 is an optional number; the filter tuple starts at
        /// 5.
        /// </summary>
        internal bool TryGetArguments (IArguments arguments, IValue result, out int ConnectionID, out string Hier, out string Item, out string Shift, out int? Count, out string[] hiers, out string[] mems)
        {
            ConnectionID                = -1;
            Hier = Item = Shift         = null;
            Count                       = null;
            hiers = mems                = null;
            if (!TryGetConnectionID (arguments, result, out ConnectionID))
            {
                return false;
            }
            if (!CheckMandatoryArguments (arguments, result, new [] { 1, 2, 3 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
            {
                return false;
            }
            // Argument 4 is optional, but when present it must be a number.
            if (!CheckOptionalArgument (arguments, result, 4, ValueType.Number))
            {
                return false;
            }
            Hier    = arguments[1].Text;
            Item    = arguments[2].Text;
            Shift   = arguments[3].Text;
            Count   = null;
            // A missing or non-numeric argument 4 leaves Count as null. A number is truncated, so
            // 2.7 becomes 2.
            if (arguments.Count > 4 && arguments[4].Type == ValueType.Number)
            {
                Count = (int) arguments[4].Number;
            }
            // Parsing starts at index 5 whether or not argument 4 was given, so a caller must fill
            // that position to use filters.
            if (!TryGetFilterTuple (arguments, result, 5, out hiers, out mems))
                return false;

            return true;
        }

        #region Construction
        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="FuncRuntime">the owner</param>
        /// <param name="Prefix">Function name prefix</param>
        internal XL3MemberNavigate (FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + nameof(XL3MemberNavigate), Volatility.Invariant, ValueType.Text)
        {
        }
        #endregion
    }
}
