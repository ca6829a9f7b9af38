/*
 * Registers a Flex Report set for the calling cell from a workbook text and a name text, plus an
 * optional whole-range flag and address. It shows the query layer's text reply, and exceptions
 * give "#err!".
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using System.Drawing;
using System.Web;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3FlexReportSet : XL3FunctionBase
	{
		internal XL3FlexReportSet(FunctionRuntime FuncRuntime, String Prefix)
			: base(FuncRuntime, Prefix + "XL3FlexReportSet", Volatility.Unknown, ValueType.Text)
		{ } // XL3FLEXREPORTSET

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!CheckForErrors(arguments, result))
					return;

				if (!Function.CheckMandatoryArguments(arguments, result,
					new int[] { 0, 1 },		// positions of the Text arguments
					new ValueType[] { ValueType.Text, ValueType.Text }
				))
					return;

				string workbook = arguments[0].Text;
				string name = arguments[1].Text;
				bool wholeRange = false;
				string wholeRangeAddress = "";
				// Optional arguments are used only when their type fits. A number in position 2
				// leaves wholeRange false rather than giving "#args!", and the address is read
				// only when a fourth argument exists.
				if (arguments.Count > 2)
				{
					if (arguments[2].IsLogical)
						wholeRange = arguments[2].Logical;
					if (arguments.Count > 3 && arguments[3].IsText)
						wholeRangeAddress = arguments[3].Text;
				}
				
				// wholeRangeAddress is passed before name, the reverse of their order in the
				// formula.
				result.Text = Queries.RegisterFlexReportSet(new Point(arguments.CurrentColumn, arguments.CurrentRow), arguments.CurrentWorksheet.Name, workbook,
					wholeRangeAddress, name, wholeRange);
				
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
