/*
 * Spreadsheet function that resolves the member named by text argument 1 through Queries.GetMember
 * and writes the returned text into the cell. It can also take an optional property list (argument
 * 2) and two numeric limits (arguments 3 and 4). Optional values fall back to null or 0 when they
 * are missing or of another type. The query also reports whether leaf members were found, and that
 * flag is passed to the signal only when the workbook asks for leaf checking. Every exception,
 * including one from a check helper, is logged at verbose level and shows as "#mem!" text rather
 * than an error value.
 */
using System;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using Logger = Serilog.Log;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    class XL3MemberLookup : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result))
                    return;

                int connectionID;
                if (!TryGetConnectionID(arguments, result, out connectionID))
                    return;

                if (!CheckMandatoryArguments(arguments, result, new[] { 1 }, new[] { ValueType.Text }))
                    return;

                if (!CheckOptionalArguments(arguments, result, new[] { 2, 3, 4 }, new[] { ValueType.Text, ValueType.Number, ValueType.Number }))
                    return;

                // These are the defaults sent to the query. The Count guards stop the indexer from
                // being read past the arguments actually supplied.
                string propertyList = null;
                int memberLimit = 0;
                int descendantLimit = 0;
                if (arguments.Count > 2 && arguments[2].IsText)
                    propertyList = GetStringValue(arguments[2]);
                // The int cast truncates fractional limits, so 4.5 becomes 4.
                if (arguments.Count > 3 && arguments[3].IsNumber)
                    memberLimit = (int)arguments[3].Number;
                if (arguments.Count > 4 && arguments[4].IsNumber)
                    descendantLimit = (int)arguments[4].Number;

                bool hasLeaf;
                // hasLeaf is filled by the query. It is used only when choosing the signal
                // overload below.
                result.Text = Queries.GetMember(GetCaller(arguments), connectionID, arguments[1].Text, propertyList, memberLimit, descendantLimit, out hasLeaf);

                if (RaiseEvents)
                {
                    // in verbose mode, set a NS value to indicate we have leaf members within the hierarchy
                    // this lets us enter the dimensions into the error summary
                    if (FuncRuntime.Workbook.CheckLeafMembers)
                        FuncRuntime.SignalFunctionCalled(this, arguments, hasLeaf);
                    else
                        FuncRuntime.SignalFunctionCalled(this, arguments);
                }
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", this.Name);
                result.Text = "#mem!";
            }
        }

        internal XL3MemberLookup(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3MemberLookup", Volatility.Volatile, ValueType.Text)
        {
        }
    }
}
