/*
 * Spreadsheet function that asks Queries.GetRankMember for a ranked member and writes the chosen
 * text into the cell. The inputs are numeric arguments 1 to 3 (firstN, lastN, firstNToCol), text
 * arguments 4 to 6 (property name, property value, unranked title), and a filter tuple read by
 * TryGetFilterTuple starting at argument index 7. The returned ranking code picks the output: the
 * ranked value when found, empty text when there are too few members, and otherwise the unranked
 * value. MetadataException shows "#mem!". Other exceptions are logged and give #N/A.
 */
using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using Logger = Serilog.Log;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    class XL3RankLookup : XL3FunctionBase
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

                if (!CheckMandatoryArguments(arguments, result, new[] { 1, 2, 3, 4, 5, 6 },
                        new[] { ValueType.Number, ValueType.Number, ValueType.Number, ValueType.Text, ValueType.Text, ValueType.Text }))
                    return;

                // The int casts truncate, so 5.9 becomes 5.
                int firstN = (int)arguments[1].Number;
                int lastN = (int)arguments[2].Number;
                int firstNToCol = (int)arguments[3].Number;
                string propertyName = arguments[4].Text;
                string propertyValue = arguments[5].Text;
                string unrankedTitle = arguments[6].Text;

                string[] selectDims;
                string[] filterValues;
                // Whatever TryGetFilterTuple wrote is overwritten with #N/A here, so a failed
                // filter tuple always shows #N/A.
                if (!TryGetFilterTuple(arguments, result, 7, out selectDims, out filterValues))
                {
                    result.Error = ValueError.NotAvailable;
                    return;
                }

                string rankedValue;
                string unrankedValue;
                RankingReturnTypes rankResult = Queries.GetRankMember(GetCaller(arguments), connectionID, firstN, lastN, firstNToCol,
                    propertyName, propertyValue, unrankedTitle, selectDims, filterValues, out rankedValue, out unrankedValue);
                // Error and any code not listed share the default branch and fall back to the
                // unranked value.
                switch (rankResult)
                {
                    case RankingReturnTypes.MemberFound:
                        result.Text = rankedValue;
                        break;
                    case RankingReturnTypes.NotEnoughMembers:
                        result.Text = "";
                        break;
                    case RankingReturnTypes.Error:
                    default:
                        result.Text = unrankedValue;
                        break;
                }

                // The event is raised only after one of the branches has written a result.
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

        internal XL3RankLookup(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3RankLookup", Volatility.Volatile, ValueType.Text)
        {
        }
    }
}
