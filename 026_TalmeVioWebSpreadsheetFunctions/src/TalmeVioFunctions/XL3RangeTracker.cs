using System;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    /// <summary>
    /// Always shows empty text and exists only so the runtime is told about the calling range when
    /// events are raised.
    /// </summary>
    class XL3RangeTracker : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            result.Text = "";
            if (RaiseEvents)
                FuncRuntime.SignalFunctionCalled(this, arguments);
        }

        /// <summary>
        /// Creates an instance of the function
        /// </summary>
        /// <param name="FuncRuntime">Function runtime engine</param>
        /// <param name="Prefix">The name prefix for the function</param>
        internal XL3RangeTracker(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3RangeTracker", Volatility.Volatile, ValueType.Text)
        {
        }
    }
}
