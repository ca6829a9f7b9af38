/*
 * Returns the value at a given rank within a source, queried on a connection. After the connection
 * ID, arguments 1 to 3 are numbers (order, occurrences, ties) and arguments 4 to 6 are text (sort
 * direction, value source and that source's source). An optional filter tuple starts at argument
 * 7. The query's return type decides the output: a number, a null marker for a found member that
 * has no value, empty text when too few members exist, or the query's message otherwise.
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

    class XL3ValueRankLookup : XL3FunctionBase
    {
        #region Constructors

        internal XL3ValueRankLookup(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3ValueRankLookup", Volatility.NonVolatile, ValueType.Number
        )
        {
        }

        #endregion

        #region Protected Methods

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (FuncRuntime.MetadataOnly || !CheckForErrors(arguments, result))
                {
                    return;
                }

                int index;
                if (!TryGetConnectionID(arguments, result, out index))
                {
                    return;
                }

                // All six arguments are required; a missing or wrongly typed one stops evaluation.
                int[] indexes = { 1, 2, 3, 4, 5, 6 };
                ValueType[] types =
                    { ValueType.Number, ValueType.Number, ValueType.Number, ValueType.Text, ValueType.Text, ValueType.Text };
                if (!CheckMandatoryArguments(arguments, result, indexes, types))
                {
                    return;
                }

                // Numbers are truncated to int, so 2.9 becomes 2.
                int order = (int)arguments[1].Number;
                int occurrences = (int)arguments[2].Number;
                var ties = (int)arguments[3].Number;
                string ascDesc = arguments[4].Text;
                string valueSource = arguments[5].Text;
                string valueSrcSource = arguments[6].Text;

                string[] filter, caption;
                if (!TryGetFilterTuple(arguments, result, 7, out filter, out caption))
                {
                    // Here a bad filter tuple is forced to #VALUE!, whereas XL3SetLookup just
                    // returns.
                    result.Error = ValueError.Value;
                    return;
                }

                double? resultTo;
                string str;
                switch (Queries.GetRankValue(
                    GetCaller(arguments), index, order, occurrences, ties, ascDesc, valueSource, valueSrcSource, filter, caption,
                    out resultTo, out str))
                {
                    case RankingReturnTypes.MemberFound:
                        // A member that is found but has no value gets SetResultToNull instead of
                        // a number.
                        if (resultTo == null)
                        {
                            // Register the position of the cell that'll break.
                            RegisterNullLookupResult(arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);
                            SetResultToNull(result);
                        }
                        else
                        {
                            result.Number = (double)resultTo;
                        }
                        break;
                    case RankingReturnTypes.NotEnoughMembers:
                        // Having too few members to reach the requested rank shows as empty text.
                        result.Text = "";
                        break;
                    default:
                        // Any other outcome shows the text the query returned.
                        result.Text = str;
                        break;
                }

                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled(this, arguments);
                }
            }
            catch (MetadataException)
            {
                result.Text = "#mem!";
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
