/*
 * Returns the text of a grid comment. The comment is located by the reference written as argument
 * 0, the current sheet name and the numeric link ID in argument 1.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
using System;
using SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	internal class XL3GridComment : XL3FunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// Two error checks run, the first with its flag set to true and then the default
				// overload; either one can end evaluation.
				if (!XL3FunctionBase.CheckForErrors(arguments, result, true))
					return;

				if (!XL3FunctionBase.CheckForErrors(arguments, result))
					return;

				// (Identifier, Link Id)
				if (!CheckMandatoryArguments(arguments, result, new int[] { 1 }, new[] { ValueType.Number}))
					return;
				
				// Argument 0 is taken as reference text from the formula, not evaluated, so the
				// query receives the address itself.
				var formula = this.FuncRuntime.ParseFormulaLocalArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 0);

				// A fractional link ID is truncated by the cast; for example, 3.6 becomes 3.
				result.Text = Queries.GetGridComment(formula, arguments.CurrentWorksheet.Name, (int)arguments[1].Number);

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

		internal XL3GridComment(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3GridComment", Volatility.NonVolatile) { }
	}
}
