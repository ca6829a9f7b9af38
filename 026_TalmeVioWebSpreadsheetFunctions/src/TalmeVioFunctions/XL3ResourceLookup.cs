/*
 * Returns a string from a global ASP.NET resource, named by argument 0 and keyed by argument 1,
 * for the workbook's current culture. Failures give the NA error.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using System;
	using Data;
	using SpreadsheetFunctions;
	using SpreadsheetGear;
	using SpreadsheetGear.CustomFunctions;
	using System.Web;
	using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	internal class XL3ResourceLookup : XL3FunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!XL3FunctionBase.CheckForErrors(arguments, result, false))
					return;

				// Both the resource name and the key must be text.
				if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
					return;

				string resourceName = arguments[0].Text;
				string key = arguments[1].Text;

				// The lookup result is cast to string; a resource value of any other type makes
				// the cast throw, which ends in the NA error.
				result.Text = (string)HttpContext.GetGlobalResourceObject(resourceName, key, FuncRuntime.Workbook.CurrentCulture);

				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", this.Name);
				result.Error = TalmeVioErrors.NA;
			}
		}

		internal XL3ResourceLookup(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3ResourceLookup", Volatility.NonVolatile) { }
	}
}
