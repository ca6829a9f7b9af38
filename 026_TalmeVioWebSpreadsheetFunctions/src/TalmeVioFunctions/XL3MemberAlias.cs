/*
 * Returns a member alias through the query layer. Argument 0 selects the connection, and arguments
 * 1 to 3 give the dimension, hierarchy and member as text. Fewer than four arguments give
 * "#args!", and exceptions give "#mem!".
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3MemberAlias : XL3FunctionBase
	{
		internal XL3MemberAlias(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3MemberAlias", Volatility.Unknown, ValueType.Text)
		{ }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!CheckForErrors(arguments, result))
					return;

				int ConnectionID;
				if (!TryGetConnectionID(arguments, result, out ConnectionID))
					return;

				// The count is checked after the connection ID is read, so a bad connection
				// argument reports its own error before a short argument list is noticed.
				if (arguments.Count < 4)
				{
					result.Text = "#args!";
					return;
				}

				if (!Function.CheckMandatoryArguments(arguments, result,
					new int[] { 1, 2, 3 }, // positions of the string arguments
					new ValueType[] { ValueType.Text, ValueType.Text, ValueType.Text }
				))
					return;

				string dimension = arguments[1].Text;
				string hierarchy = arguments[2].Text;

				string Member = arguments[3].Text;

				// GetCaller identifies the calling cell to the query layer.
				result.Text = Queries.AliasMember(GetCaller(arguments), ConnectionID, dimension, hierarchy, Member);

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
