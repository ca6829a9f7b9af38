/*
 * Registers a Flex Report path for the calling cell and shows the query layer's text reply. It
 * passes both the evaluated first argument and that argument's text as typed in the formula, along
 * with the cell position and sheet name. Exceptions give "#err!".
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using System.Drawing;
using System.Web;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3FlexReportPath : XL3FunctionBase
	{
		internal XL3FlexReportPath(FunctionRuntime FuncRuntime, String Prefix)
			: base(FuncRuntime, Prefix + "XL3FlexReportPath", Volatility.Unknown, ValueType.Text)
		{ } // XL3FLEXREPORTPATH

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!CheckForErrors(arguments, result, true))
					return;

				if (!Function.CheckMandatoryArguments(arguments, result,
					new int[] { 0 },		// positions of the Text arguments
					new ValueType[] { ValueType.Text }
				))
					return;

				// The path to use for the Flex Report
				string text = arguments[0].Text;

				string formula = arguments.CurrentFormula;
				// The function name is a fixed string here, where the other functions pass
				// arguments.CurrentFunctionName.
				string path = Queries.SpreadsheetCommon.ParseFormulaLocalArgument(formula, "XL3FLEXREPORTPATH", 1);		// Just get the text as entered in the worksheet
				
				// The Point holds the column as X and the row as Y.
				result.Text = Queries.RegisterFlexReportPath(new Point(arguments.CurrentColumn, arguments.CurrentRow), arguments.CurrentWorksheet.Name, text, path);

				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", Name);
				result.Text = "#err!";
			}
		}
	}

}
