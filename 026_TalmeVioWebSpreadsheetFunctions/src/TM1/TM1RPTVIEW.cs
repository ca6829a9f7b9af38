/*
 * Spreadsheet function, named by its prefix plus TM1RPTVIEW, that requires a text first argument
 * and a numeric second one, gathers the remaining arguments as strings, and passes all three with
 * the caller to the matching Queries.TM1 call, returning its text.
 */
using SpreadsheetGear.CustomFunctions;
using Serilog;
using System;
using TalmeVio.Data.Access;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TM1
{
	internal class TM1RPTVIEW : XL3FunctionBase
	{
		public TM1RPTVIEW(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "TM1RPTVIEW", Volatility.Invariant, SpreadsheetGear.CustomFunctions.ValueType.Text)
		{
		}

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// Check the arguments given
				if (!Function.CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new SpreadsheetGear.CustomFunctions.ValueType[] { SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Number }))
				{
					return;
				}

				string arg1 = arguments[0].Text;
				double arg2 = (double)arguments[1].Number;

				// The strings are gathered from position 2, with arguments.Count - 3 passed as the
				// second bound to GetAllStrings.
				string[] arg3 = Function.GetAllStrings(arguments, 2, arguments.Count - 3, false);
				result.Text = Queries.TM1.TM1RPTVIEW(GetCaller(arguments), arg1, arg2, arg3);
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
