/*
 * Registers a dynamic picture for the calling cell. It validates a text name, a text path and an
 * optional logical flag marking the path as a URL, then passes them to the runtime with the
 * function name, sheet, column and row. It returns "OK", gives "#args!" for fewer than two
 * arguments and turns exceptions into the invalid-number error.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3DynamicPicture : XL3FunctionBase
	{
		internal XL3DynamicPicture(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3DynamicPicture", Volatility.Unknown, ValueType.Text)
		{ }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!CheckForErrors(arguments, result))
					return;

				if (arguments.Count < 2)
				{
					result.Text = "#args!";
					return;
				}

				if (!Function.CheckMandatoryArguments(arguments, result,
					new int[] { 0, 1 }, new ValueType[] { ValueType.Text, ValueType.Text }
				))
					return;

				if (!Function.CheckOptionalArguments(arguments, result,
					new int[] { 2 }, new ValueType[] { ValueType.Logical }
				))
					return;

				string name = arguments[0].Text;
				string path = arguments[1].Text;

				bool isUrlPath = false;
				// Without a third argument the path is treated as not being a URL.
				if (arguments.Count >= 3)
				{
					isUrlPath = arguments[2].Logical;
				}

				FuncRuntime.SetDynamicPicture(name, path, isUrlPath, arguments.CurrentFunctionName, arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);

				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}

				// Set only after the registration and the call signal, so "OK" means both ran
				// without throwing.
				result.Text = "OK";
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", Name);
				result.Error = ErrorValue.InvalidNumber; //there is no memory error possible
			}
		}

	}
}
