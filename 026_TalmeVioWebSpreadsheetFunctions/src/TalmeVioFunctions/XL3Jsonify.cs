/*
 * Passes the array in argument 0, with an optional filter array from argument 1, to
 * Queries.XL3Jsonify and returns the text it produces. No error pre-check runs and no call event
 * is raised.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
using Exception = System.Exception;
using SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	internal class XL3Jsonify : XL3SqlFunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				var formula = arguments.CurrentFormula;

				object[,] data = GetArray(arguments, 0);
				object[,] filter = null;

				if (arguments.Count > 1)
				{
					// filter stays null when only one argument is given.
					filter = GetArray(arguments, 1);
				}

				// When no data array is obtained, no text is written to the result.
				if (data != null)
				{
					result.Text = Queries.XL3Jsonify(data, filter);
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
