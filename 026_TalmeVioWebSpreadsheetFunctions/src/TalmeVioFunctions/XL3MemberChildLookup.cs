/*
 * Spreadsheet function that looks up a member child through Queries.GetMemberChild and writes the
 * text it returns into the cell. It runs the shared base checks first. When a check helper fails
 * it has already written the result, so the method just returns. Argument 1 is a one-based depth,
 * arguments 2 and 3 are text, and argument 4 is an optional cap on the number of results. A
 * MetadataException shows the text "#mem!". Any other exception is logged at verbose level and
 * gives #N/A.
 */
using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using Logger = Serilog.Log;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    class XL3MemberChildLookup : XL3FunctionBase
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

                if (!CheckMandatoryArguments(arguments, result, new[] { 1, 2, 3 }, new[] { ValueType.Number, ValueType.Text, ValueType.Text }))
                    return;

                if (!CheckOptionalArguments(arguments, result, new[] { 4 }, new[] { ValueType.Number }))
                    return;

                // Zero is passed when argument 4 is absent or not a number. The int cast
                // truncates, so 3.7 gives 3.
                int maxReturned = 0;
                if (arguments.Count >= 5 && arguments[4].IsNumber)
                    maxReturned = (int)arguments[4].Number;

                // The depth is turned into the zero-based value the query takes. For example, 1
                // becomes 0, while 0 or less becomes -1 and yields empty text with no query made.
                int depth = (int)arguments[1].Number;
                depth--;
                if (depth < 0)
                    result.Text = "";
                else
                {
                    var res = Queries.GetMemberChild(connectionID, depth, arguments[2].Text, arguments[3].Text, maxReturned, this.GetCaller(arguments));
                    // A null reply is shown as empty text instead of leaving the result unset.
                    result.Text = res == null ? "" : res;
                }

                // This is reached only after a result has been written. Early returns and
                // exceptions skip the signal.
                if (RaiseEvents)
                    FuncRuntime.SignalFunctionCalled(this, arguments);
            }
            catch (MetadataException)
            {
                result.Text = "#mem!";
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", this.Name);
                result.Error = ValueError.NotAvailable;
            }
        }

        internal XL3MemberChildLookup(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3MemberChildLookup", Volatility.Volatile, ValueType.Text)
        {
        }
    }
}
