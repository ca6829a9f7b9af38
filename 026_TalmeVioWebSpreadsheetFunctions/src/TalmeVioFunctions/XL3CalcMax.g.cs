using System;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Data.Access;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	
    class XL3CalcMax : XL3FunctionBase
	{

		protected override void EvaluateImpl(SpreadsheetGear.CustomFunctions.IArguments arguments, SpreadsheetGear.CustomFunctions.IValue result)
		{
			try
            {
                if (!CheckForErrors(arguments, result))
                {
                    return;
                }

                if (!CheckMandatoryArguments(arguments, result, new [] {0, 1}, new SpreadsheetGear.CustomFunctions.ValueType[]{SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Text}))
                {
                    return;
                }
			
				string identifier = arguments[0].Text;

				string axisNumber = arguments[1].Text;

                result.Text = Queries.CalcMax(identifier, axisNumber, arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);				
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

		internal XL3CalcMax(FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + "XL3CalcMax", SpreadsheetGear.CustomFunctions.Volatility.Invariant, SpreadsheetGear.CustomFunctions.ValueType.Text)
		{
		}
	}
    
}
