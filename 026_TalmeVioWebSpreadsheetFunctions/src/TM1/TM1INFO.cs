/*
 * Spreadsheet function, named by its prefix plus TM1INFO, that requires a text first argument,
 * passes it with the caller from GetCaller to Queries.TM1.TM1INFO and puts the returned text in
 * the cell.
 */
using SpreadsheetGear.CustomFunctions;
using Serilog;
using System;
using TalmeVio.Data.Access;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TM1
{
	internal class TM1INFO : XL3FunctionBase
	{
		public TM1INFO(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "TM1INFO", Volatility.Invariant, SpreadsheetGear.CustomFunctions.ValueType.Text)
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
				result.Text = Queries.TM1.TM1INFO(GetCaller(arguments), arg1);
			}
			catch (MetadataException)
			{
				// A MetadataException is shown as the text #mem! rather than an error value; other
				// failures become #VALUE!.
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
