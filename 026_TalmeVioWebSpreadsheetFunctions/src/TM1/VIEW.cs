/*
 * Spreadsheet function, named by its prefix plus VIEW, that requires a text first argument,
 * gathers all later arguments as strings and passes both with the caller to Queries.TM1.VIEW,
 * returning its text.
 */
using SpreadsheetGear.CustomFunctions;
using Serilog;
using System;
using TalmeVio.Data.Access;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TM1
{
	internal class VIEW : XL3FunctionBase
	{
		public VIEW(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "VIEW", Volatility.Invariant, SpreadsheetGear.CustomFunctions.ValueType.Text)
		{
		}

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// Check the arguments given
				if (!Function.CheckMandatoryArguments(arguments, result, new int[] { 0 }, new SpreadsheetGear.CustomFunctions.ValueType[] { SpreadsheetGear.CustomFunctions.ValueType.Text }))
				{
					return;
				}

				string arg1 = arguments[0].Text;

				// The strings are gathered from position 1, with arguments.Count - 1 passed as the
				// second bound to GetAllStrings.
				string[] arg2 = Function.GetAllStrings(arguments, 1, arguments.Count - 1, false);
				result.Text = Queries.TM1.VIEW(GetCaller(arguments), arg1, arg2);
			}
			catch (MetadataException)
			{
				result.Text = "#mem!";
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", Name);
				result.Error = SpreadsheetGear.ValueError.Value;
			}
		}
	}
}
