/*
 * Evaluation writes the text "XL3Spy" into a result declared as a number, with no checks, call
 * signal or exception handling.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3Spy : XL3FunctionBase
	{
		internal XL3Spy(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3Spy", Volatility.Unknown, ValueType.Number)
		{ }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			result.Text = "XL3Spy";
		}
	}
}
