using System;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Data.Access;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	
    // Variant of the function (version 3) to make a column visible or hidden.
    class XL3ColumnVisible : XL3ColumnRowVisible
	{

		protected override void EvaluateImpl(SpreadsheetGear.CustomFunctions.IArguments arguments, SpreadsheetGear.CustomFunctions.IValue result)
		{
			try
            {
                bool bVal;
                if (!CheckArguments(arguments, result, out bVal))
                {
                    return;
                }

                FuncRuntime.SetColumnVisible(arguments.CurrentWorksheet, arguments.CurrentColumn, bVal);

                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled(this, arguments);
                }
				result.Logical = bVal;
			}
			catch (Exception ex)
			{
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Text = "#err!";
			}
		}

		internal XL3ColumnVisible(FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix, "XL3ColumnVisible")
		{
		}
	}
    
}
