using System;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Data.Access;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	
    class XL3CalcRangeAtLevel : XL3FunctionBase
	{

		protected override void EvaluateImpl(SpreadsheetGear.CustomFunctions.IArguments arguments, SpreadsheetGear.CustomFunctions.IValue result)
		{
			try
            {
                if (!CheckForErrors(arguments, result))
                {
                    return;
                }

                if (!CheckMandatoryArguments(arguments, result, new [] {0, 1, 2, 3, 4}, new SpreadsheetGear.CustomFunctions.ValueType[]{SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Text}))
                {
                    return;
                }
			
				string identifier = arguments[0].Text;

				string axisNumber = arguments[1].Text;

				string level = arguments[2].Text;

				string range = arguments[3].Text;

				string aggFunction = arguments[4].Text;

                result.Text = Queries.CalcRangeAtLevel(identifier, axisNumber, level, range, aggFunction, arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);				
                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled(this, arguments);
                }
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

		internal XL3CalcRangeAtLevel(FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + "XL3CalcRangeAtLevel", SpreadsheetGear.CustomFunctions.Volatility.Invariant, SpreadsheetGear.CustomFunctions.ValueType.Text)
		{
		}
	}
    
}
