using System;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Data.Access;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	
    class XL3DataSeries : XL3FunctionBase
	{

		protected override void EvaluateImpl(SpreadsheetGear.CustomFunctions.IArguments arguments, SpreadsheetGear.CustomFunctions.IValue result)
		{
			try
            {
                if (FuncRuntime.MetadataOnly || !CheckForErrors(arguments, result))
                {
                    return;
                }


                if (!TryGetConnectionID(arguments, result, out System.Int32 ConnectionID))
                {
                    return;
                }

                if (!CheckMandatoryArguments(arguments, result, new [] {1, 2, 3, 4}, new SpreadsheetGear.CustomFunctions.ValueType[]{SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Number, SpreadsheetGear.CustomFunctions.ValueType.Text}))
                {
                    return;
                }

				string PIdentifier = arguments[1].Text;

				string ParentMemberIdentifier = arguments[2].Text;

				int LevelNum = (int)arguments[3].Number;

				string HierarchyIdentifier = arguments[4].Text;

				string[] filterTuple;
				string[] filterValues;
				if (!TryGetFilterTuple(arguments, result, 5, out filterTuple, out filterValues))
				{
					result.Error = SpreadsheetGear.ValueError.Value;
					return;
				}

                System.Double?[] Out;
                string err;

                switch (Queries.TimeDataSeries(GetCaller(arguments), ConnectionID, PIdentifier, ParentMemberIdentifier, LevelNum, HierarchyIdentifier, filterTuple, filterValues, out Out, out err))
                {
                    case TalmeVio.SpreadsheetFunctions.LookupReturnTypes.Working:
                    {
                        SetResultArrayToWorking(result, arguments);
                        break;
                    }
                    case TalmeVio.SpreadsheetFunctions.LookupReturnTypes.Number:
                    {
                        if (Out == null)
                        {
                            RegisterNullLookupResult(arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);
                            SetResultArrayToNull(result, arguments);
                        }
                        else
                        {
                            SetResultArray(result, arguments, Out, Directions.Unordered);
                        }
                        break;
                    }
                    default:
                    {
                        result.Text = err;
                        break;
                    }
                }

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

        internal XL3DataSeries(FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + "XL3DataSeries", SpreadsheetGear.CustomFunctions.Volatility.Invariant, SpreadsheetGear.CustomFunctions.ValueType.Number)
		{
		}
	}
    
}
