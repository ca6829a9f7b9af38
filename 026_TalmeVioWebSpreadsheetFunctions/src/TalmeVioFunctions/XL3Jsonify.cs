namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
using Exception = System.Exception;
using SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	/// <summary>
	/// Turns the array in argument 0, with optional keys from argument 1, into JSON text.
	/// </summary>
	internal class XL3Jsonify : XL3SqlFunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				var formula = arguments.CurrentFormula;

				object[,] array1 = GetArray(arguments, 0);
				object[,] array2 = null;

				if (arguments.Count > 1)
				{
					array2 = GetArray(arguments, 1);
				}

				// A null first array leaves the result unset rather than reporting an error.
				if (array1 != null)
				{
					object[,] input = array1;
					object[,] H3Keys = array2;
					var result1 = Queries.XL3Jsonify( input, H3Keys);

					result.Text = result1;
				}
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", this.Name);
				result.Error = TalmeVioErrors.NA;
			}
		}

		internal XL3Jsonify(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3Jsonify", Volatility.NonVolatile, ValueType.Logical) { }
	}
}
