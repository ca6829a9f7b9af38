/*
 * Spreadsheet function that returns the numeric value of a grid's active cell. The grid address is
 * the first argument's text as typed in the formula, not the value it evaluates to. After two
 * error checks, the query result becomes the cell's number, or an empty cell when there is no
 * value; exceptions give the invalid-number error.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3ActiveCellValue : XL3FunctionBase
	{
		internal XL3ActiveCellValue(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3ActiveCellValue", Volatility.Unknown, ValueType.Number)
		{ }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!CheckForErrors(arguments, result, true))
					return;

				if (!XL3FunctionBase.CheckForErrors(arguments, result))
					return;

				// Reads the raw argument text, so a reference is used as an address rather than as
				// the contents of that cell.
				string gridAddress = FuncRuntime.ParseFormulaLocalArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 0);

				double? v = Queries.GetGridActiveCellValue(gridAddress, arguments.CurrentWorksheet.Name);
				// A null from the query shows as an empty cell rather than zero.
				if (v.HasValue)
					result.Number = v.Value;
				else
					result.SetEmpty();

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
