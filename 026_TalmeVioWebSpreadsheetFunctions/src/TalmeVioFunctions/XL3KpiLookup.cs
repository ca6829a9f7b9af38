/*
 * Fetches one KPI value from a connection and shows it in the calling cell. The arguments are:
 * connection at index 0, KPI name at 1, member type at 2, and a hierarchy/member filter tuple from
 * index 3 on. Validation runs in a fixed order, and each check returns early on failure. The query
 * either reports that it is still working, in which case a working marker is shown, or it yields a
 * number or text that SetResult writes to the cell. A metadata failure shows the text "#mem!", and
 * any other exception is logged and shows #N/A.
 */
using System;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3KpiLookup : XL3FunctionBase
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
                // In metadata-only mode the method returns without writing a result or raising the
                // event.
                if (FuncRuntime.MetadataOnly || !CheckForErrors (arguments, result))
                    return;

                if (!TryGetConnectionID (arguments, result, out int ConnectionID))
                    return;

                // Arguments 1 and 2 must both be text. When they are not, the helper is left to
                // set the result.
                if (!CheckMandatoryArguments (arguments, result, new [] { 1, 2 }, new[] { ValueType.Text, ValueType.Text }))
                    return;

                string KPiName = arguments[1].Text;
                string strMemberType = arguments[2].Text;

                // Unlike XL3Lookup, a failed filter parse is overwritten here with #N/A, whatever
                // the helper wrote.
                if (!TryGetFilterTuple (arguments, result, 3, out string[] hiers, out string[] mems))
                {
                    result.Error = ValueError.NA;
                    return;
                }

                // GetCaller identifies the calling cell for the query. The value comes back either
                // as a nullable number or as text, and lookupResult says which kind applies.
                var lookupResult = Queries.KpiLookup (GetCaller (arguments), ConnectionID, KPiName, strMemberType, hiers, mems, out double? val, out string strVal);
                switch (lookupResult)
                {
                    // Working means the result is not ready yet, so the cell shows a working marker
                    // instead of a value.
                    case LookupReturnTypes.Working:
                        SetResultToWorking (result);
                        break;

                    default:
                        // Every result kind except Working, including errors, goes through
                        // SetResult with both out values.
                        SetResult (arguments, result, lookupResult, val, strVal);
                        break;
                }
                // Special functions used by code
                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled (this, arguments);
                }
            }
            catch (MetadataException)
            {
                // MetadataException is caught before the general Exception, as C# requires. It
                // turns into the "#mem!" text rather than an error value.
                result.Text = "#mem!";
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
        internal XL3KpiLookup (FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + nameof(XL3KpiLookup), Volatility.Invariant, ValueType.Number)
        {
        }
        #endregion
    }
}
