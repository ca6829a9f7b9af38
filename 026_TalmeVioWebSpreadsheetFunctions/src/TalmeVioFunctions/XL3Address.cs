/*
 * Returns, as text, the first argument exactly as written in the calling formula, with one
 * surrounding pair of double quotes removed. An empty or missing argument text, or any exception,
 * gives the invalid-number error.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using System.Web;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3Address : XL3FunctionBase
	{
		internal XL3Address(FunctionRuntime FuncRuntime, String Prefix)
            : base(FuncRuntime, Prefix + "XL3Address", Volatility.Unknown, ValueType.Text)
		{ }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!CheckForErrors(arguments, result, true))
				{
					return;
				}

				string formula = arguments.CurrentFormula;
				string cell = FuncRuntime.ParseFormulaLocalArgument(formula, arguments.CurrentFunctionName, 0);
				if (string.IsNullOrEmpty(cell))
				{
					result.Error = ErrorValue.InvalidNumber;
					return;
				}

				// Only the outer pair is stripped, so a typed "Sheet1!B2" with its quotes comes
				// back as Sheet1!B2 and any inner quotes stay.
				if (cell.StartsWith("\"") && cell.EndsWith("\""))
				{
					cell = cell.Substring(1, cell.Length - 2);
				}

				result.Text = cell;
				
				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", Name);
				result.Error = ErrorValue.InvalidNumber;
			}
		}
	}
}
