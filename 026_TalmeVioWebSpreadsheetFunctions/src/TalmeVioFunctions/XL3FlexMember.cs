/*
 * Resolves a member through the query layer for a connection and shows the returned text. Argument
 * 0 selects the connection, argument 1 is mandatory text and argument 2 gives the caption. When
 * the workbook checks leaf members, the call signal also carries whether the member has leaf
 * levels; exceptions give "#mem!".
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3FlexMember : XL3FunctionBase
	{
		internal XL3FlexMember(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3FlexMember", Volatility.Unknown, ValueType.Text)
		{ }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// Wait for actual data before evaluating
				if (!CheckForErrors(arguments, result))
					return;

				int ConnectionID;
				if (!TryGetConnectionID(arguments, result, out ConnectionID))
					return;

				if (!Function.CheckMandatoryArguments(arguments, result,
					new int[] { 1 }, // positions of the string arguments
					new ValueType[] { ValueType.Text }
				))
					return;

				// Argument 2 has no type check; GetStringValue converts whatever it holds.
				string caption = Function.GetStringValue(arguments[2]);
				// Hints and iopf are always passed as zero.
				int hints = 0;
				int iopf = 0;
				
				bool containsLeafLevels;
				result.Text = Queries.GetMember(GetCaller(arguments), ConnectionID, arguments[1].Text,
					caption, hints, iopf, out containsLeafLevels);

				if (RaiseEvents)
				{
					// containsLeafLevels is forwarded only when the workbook asks for leaf checks;
					// otherwise the plain signal is raised.
					if (FuncRuntime.Workbook.CheckLeafMembers)
					{
						FuncRuntime.SignalFunctionCalled(this, arguments, new object[] { containsLeafLevels });
					}
					else
					{
						FuncRuntime.SignalFunctionCalled(this, arguments);
					}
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
