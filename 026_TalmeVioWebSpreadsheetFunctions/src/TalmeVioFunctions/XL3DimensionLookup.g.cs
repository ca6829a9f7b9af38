using System;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Data.Access;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	
    class XL3DimensionLookup : XL3FunctionBase
	{

		protected override void EvaluateImpl(SpreadsheetGear.CustomFunctions.IArguments arguments, SpreadsheetGear.CustomFunctions.IValue result)
		{
			try
            {
                if (!CheckForErrors(arguments, result))
                {
                    return;
                }

                if (!TryGetConnectionID(arguments, result, out System.Int32 ConnectionID))
                {
                    return;
                }

                var isText = CheckMandatoryArguments(arguments, result, new[] { 1 }, new[] { SpreadsheetGear.CustomFunctions.ValueType.Text });
				var isNumeric = CheckMandatoryArguments(arguments, result, new[] { 1 }, new[] { SpreadsheetGear.CustomFunctions.ValueType.Number });
				if (!isText && !isNumeric)
				{
					return;
				}

				string Hierarchy = isNumeric ? arguments[1].Number.ToString() : arguments[1].Text;

                result.Text = Queries.GetHierProp(ConnectionID, Hierarchy, "HIERARCHY_CAPTION");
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

		internal XL3DimensionLookup(FunctionRuntime FuncRuntime, string Prefix) : this(FuncRuntime, Prefix, "XL3DimensionLookup")
		{
		}

		protected XL3DimensionLookup(FunctionRuntime FuncRuntime, string Prefix, string FunctionName) : base(FuncRuntime, Prefix + FunctionName, SpreadsheetGear.CustomFunctions.Volatility.Invariant, SpreadsheetGear.CustomFunctions.ValueType.Text)
		{
		}
	}
    
}
