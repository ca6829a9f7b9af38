/*
 * Passes the text in argument 0 to the query layer's format-string localisation and returns the
 * output. Failures give the NA error, and no call event is raised.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using System;
	using SpreadsheetFunctions;
	using SpreadsheetGear;
	using SpreadsheetGear.CustomFunctions;
	using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	internal class XL3LocaliseFormatString : XL3FunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!CheckForErrors(arguments, result))
					return;

				// Argument 0 must be text, or evaluation stops with the result set by the check.
				if (!CheckMandatoryArguments(arguments, result, new int[] { 0 }, new[] { ValueType.Text }))
					return;

				result.Text = Queries.LocaliseFormatString(arguments[0].Text);
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", this.Name);
				result.Error = TalmeVioErrors.NA;
			}
		}

		internal XL3LocaliseFormatString(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3LocaliseFormatString", Volatility.NonVolatile) { }
	}
}
