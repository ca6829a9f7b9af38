/*
 * Logical function that returns TRUE whatever arguments it gets, raising no call signal.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3IsWeb : XL3FunctionBase
	{
		internal XL3IsWeb(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3IsWeb", Volatility.Unknown, ValueType.Logical)
		{ }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// No argument checks are made, so even error inputs give TRUE.
				result.Logical = true;
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", Name);
				result.Error = ErrorValue.InvalidNumber; //there is no memory error possible
			}
		}
	}

}
