/*
 * Builds a set through the query layer from a connection, a dimension text, a hierarchy text and
 * the strings gathered from argument 3 onward, and shows the reply as text. Fewer than three
 * arguments give "#args!" and no gathered strings give "#err!". Exceptions give "#mem!".
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3Set : XL3FunctionBase
	{
		internal XL3Set(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3Set", Volatility.Unknown, ValueType.Text)
		{ }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (arguments.Count < 3)
				{
					result.Text = "#args!";
					return;
				}

				// Gathers arguments from position 3 to the last as strings. A null or empty result
				// stops with "#err!" before any error check on the other arguments.
				string[] functionArgs = Function.GetAllStrings(arguments, 3, arguments.Count - 1, false);
				if (functionArgs == null || functionArgs.Length == 0)
				{
					result.Text = "#err!";
					return;
				}

				// The error check covers only arguments 0 and 1, and runs after the set strings
				// are gathered.
				if (!CheckForErrors(arguments, result, 0, 1))
					return;

				int ConnectionID;
				if (!TryGetConnectionID(arguments, result, out ConnectionID))
					return;

				if (!Function.CheckMandatoryArguments(arguments, result,
					new int[] { 1, 2 }, new ValueType[] { ValueType.Text, ValueType.Text }
				))
					return;

				string dimension = arguments[1].Text;
				string hierarchy = arguments[2].Text;

				result.Text = Queries.GetSet(GetCaller(arguments), ConnectionID, dimension, hierarchy, functionArgs);

				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", Name);
				result.Text = "#mem!";
			}
		}
	}

}
