/*
 * Copies its first argument into the calling cell once the base error check passes. When
 * RaiseEvents is set, it then tells the owning FunctionRuntime that it was called, passing the
 * arguments. Any exception is logged at verbose level and the cell becomes #N/A. The constructor
 * gives the base class the prefixed name, Invariant volatility and a Variant result type.
 */
using System;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3Input : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result))
                {
                    return;
                }

                // The returned bool is ignored, so the event below fires whether or not the copy
                // succeeded.
                TrySetResultToArgument(arguments, result, 0);

                // Special functions used by code
                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled(this, arguments);
                }
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                // Exceptions become the #N/A error value, not error text.
                result.Error = ValueError.NA;
            }
        }

        #region Construction
        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="FuncRuntime">the owner</param>
        /// <param name="Prefix">Function name prefix</param>
        internal XL3Input (FunctionRuntime FuncRuntime, string Prefix) : base (FuncRuntime, Prefix + nameof (XL3Input), Volatility.Invariant, ValueType.Variant)
        {
        }
        #endregion
    }
}
