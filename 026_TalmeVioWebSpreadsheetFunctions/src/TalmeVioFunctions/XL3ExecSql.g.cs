using System;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Data.Access;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	
    class XL3ExecSql : XL3FunctionBase
	{

		protected override void EvaluateImpl(SpreadsheetGear.CustomFunctions.IArguments arguments, SpreadsheetGear.CustomFunctions.IValue result)
		{
			try
            {
                if (!CheckForErrors(arguments, result))
                {
                    return;
                }

                if (!CheckMandatoryArguments(arguments, result, new [] {0, 1, 2}, new SpreadsheetGear.CustomFunctions.ValueType[]{SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Number}))
                {
                    return;
                }

			
				string strConnection = arguments.GetText(0);

				string strSql = arguments.GetText(1);
				
				int iResultStored = (int)arguments.GetNumber(2);

				object Result = "";
				
                if (RaiseEvents)
                {
                    FuncRuntime.SignalQueryTableFunctionCalled(this, arguments, "", "", strSql, strConnection, iResultStored, ref Result);
                }
				
                if(Result == null)
                {
                    result.Text = "{XL3ExecSql}";
                }
                else
                {
                    result.Text = Result.ToString();
                }
			}
			catch (Exception ex)
			{
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = SpreadsheetGear.ValueError.Value;
			}
		}

		internal XL3ExecSql(FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + "XL3ExecSql", SpreadsheetGear.CustomFunctions.Volatility.Invariant, SpreadsheetGear.CustomFunctions.ValueType.Variant)
		{
		}
	}
    
}
