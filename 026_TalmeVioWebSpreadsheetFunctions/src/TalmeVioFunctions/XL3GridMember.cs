using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	/// <summary>
	/// Returns a grid member either from explicit numbers or from the grid address written in the
	/// formula.
	/// </summary>
	internal class XL3GridMember : XL3FunctionBase
	{
		internal XL3GridMember(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3GridMember", Volatility.Unknown, ValueType.Text)
		{ }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!CheckForErrors(arguments, result, true))
				{
					return;
				}

				if (!XL3FunctionBase.CheckForErrors(arguments, result))
					return;

				// With exactly four arguments, the grid name and three numbers address the member
				// directly. Any other count falls back to address parsing.
				if (arguments.Count == 4)	// Absolute cell references
				{
					if (!Function.CheckMandatoryArguments(arguments, result,
						new int[] { 0, 1, 2, 3},
						new ValueType[] { ValueType.Text, ValueType.Number, ValueType.Number, ValueType.Number }
					))
						return;

					result.Text = Queries.GetGridMember(arguments[0].Text, (int)arguments[1].Number, (int)arguments[2].Number, (int)arguments[3].Number);
				}
				else
				{
					// Get the parsed address, in case Excel added quote marks to the formulae during load
					string gridAddress = FuncRuntime.ParseFormulaLocalArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 0);

					// Some files do not include the parameter formatting name. In that case use the argument instead
					if (gridAddress.StartsWith("xl3address", StringComparison.InvariantCultureIgnoreCase))
					{
						gridAddress = arguments[0].Text;
					}

					result.Text = Queries.GetGridMember(gridAddress, arguments.CurrentWorksheet.Name);
				}
				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", Name);
				result.Error = ErrorValue.InvalidNumber; //there is no memory error possible
			}
		}
	}

}
