/*
 * Looks up a cube value for a filter tuple: the connection is at argument 0 and the
 * hierarchy/member pairs start at argument 1. EvaluateImpl runs a fixed sequence of checks, the
 * lookup, result writing and event firing. Lookup and FireEvent are virtual hooks that XL3LookupRW
 * overrides. The protected constructor takes the function name, so a subclass can register under
 * its own name while reusing the whole evaluation path.
 */
using System;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    /// <summary>
    /// Looks up the cube value for a tuple of members
    /// </summary>
    internal class XL3Lookup : XL3FunctionBase
    {
        #region Formula Execution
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

                // A failed tuple parse returns with whatever the helper wrote. No #N/A is forced
                // here.
                if (!TryGetFilterTuple (arguments, result, 1, out string[] hiers, out string[] mems))
                    return;

                var lookupResult = Lookup (arguments, ConnectionID, hiers, mems, out double? val, out string strVal);
                switch (lookupResult)
                {
                    // Working means the value is not ready yet, so a working marker is shown.
                    case LookupReturnTypes.Working:
                        SetResultToWorking (result);
                        break;

                    default:
                        SetResult (arguments, result, lookupResult, val, strVal);
                        break;
                }
                // Special functions used by code
                FireEvent (arguments, ConnectionID);
            }
            catch (MetadataException)
            {
                result.Text = "#mem!";
            }
            catch (Exception ex)
            {
                Logger.Verbose (ex, "Exception in function {Name}", Name);
                result.Error = ValueError.NA;
            }
        }

        /// <summary>
        /// Return the lookup for this cell
        /// </summary>
        protected virtual LookupReturnTypes Lookup (IArguments arguments, int ConnectionID, string[] hiers, string[] mems, out double? val, out string strVal)
        {
            // The default read-only query. XL3LookupRW swaps in LookupRW with the same arguments.
            return Queries.Lookup (GetCaller (arguments), ConnectionID, hiers, mems, out val, out strVal);
        }

        /// <summary>
        /// Runs after the result is written, including error results, but not after an exception.
        /// </summary>
        protected virtual void FireEvent (IArguments arguments, int ConnectionID)
        {
            // Activate fire event
            if (RaiseEvents)
                FuncRuntime.SignalFunctionCalled (this, arguments);
        }
        #endregion

        #region Construction
        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="FuncRuntime">the owner</param>
        /// <param name="Prefix">Function name prefix</param>
        internal XL3Lookup (FunctionRuntime FuncRuntime, string Prefix) : this(FuncRuntime, Prefix, nameof(XL3Lookup))
        {
        }

        /// <summary>
        /// The name is appended to Prefix, so subclasses pass their own nameof value here.
        /// </summary>
        protected XL3Lookup (FunctionRuntime FuncRuntime, string Prefix, string Name) : base(FuncRuntime, Prefix + Name, Volatility.Invariant, ValueType.Number)
        {
        }
        #endregion
    }
}
