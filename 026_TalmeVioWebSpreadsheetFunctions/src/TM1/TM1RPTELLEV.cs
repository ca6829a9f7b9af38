/*
 * Spreadsheet function, named by its prefix plus TM1RPTELLEV, that requires two text arguments,
 * passes them with the caller from GetCaller to the matching Queries.TM1 call and puts the
 * returned number in the cell.
 */
using SpreadsheetGear.CustomFunctions;
using Serilog;
using System;
using TalmeVio.Data.Access;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TM1
{
	internal class TM1RPTELLEV : XL3FunctionBase
	{
		public TM1RPTELLEV(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "TM1RPTELLEV", Volatility.Invariant, SpreadsheetGear.CustomFunctions.ValueType.Number)
		{
		}

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
                // Check the arguments given
                if (!Function.CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new SpreadsheetGear.CustomFunctions.ValueType[] { SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Text }))
                {
                    return;
                }

                string arg1 = arguments[0].Text;
                string arg2 = arguments[1].Text;

                result.Number = Queries.TM1.TM1RPTELLEV(GetCaller(arguments), arg1, arg2);
            }
			catch (MetadataException)
			{
				// Although the function is declared Number, a MetadataException gives the text
				// #mem!; other failures are logged at verbose level and become #VALUE!.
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
