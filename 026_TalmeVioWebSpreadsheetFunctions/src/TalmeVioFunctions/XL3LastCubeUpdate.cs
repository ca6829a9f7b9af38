/*
 * Spreadsheet function that returns the last update time of the cube behind a connection, either
 * as an OLE Automation date serial (for date-formatted cells) or as text from Queries.FormatDate.
 */
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3LastCubeUpdate : XL3FunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
            try
            {
                if (!CheckForErrors(arguments, result))
                {
                    return;
                }

                int iConnectionId;

                if (!TryGetConnectionID(arguments, result, out iConnectionId))
                {
                    return;
                }

                // Argument 1 is optional but must be logical when present; when it is missing, the
                // result is text.
                if (!CheckOptionalArgument(arguments, result, 1, ValueType.Logical))
                {
                    return;
                }

                bool isDateTime = (arguments.Count > 1 ? arguments[1].Logical : false);

                var d = Queries.GetLastCubeUpdate(iConnectionId);

    			if (isDateTime)
                {
                    // ToOADate gives a double counting days since the OLE Automation epoch, so the
                    // cell holds a number despite the declared text result type.
                    result.Number = d.ToOADate();
                }
                else
                {
                    result.Text = Queries.FormatDate(d);
                }
				// The call event fires for both the numeric and the text result, and never after
				// an exception.
				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
            }
            catch(System.Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.Ref;
            }
		}

		/// <summary>
		/// AppSettings.XL3LastCubeUpdateVolatile decides the volatility when the function is
		/// constructed. Volatile makes the function recalculate on every calculation, while
		/// invariant ties recalculation to its arguments.
		/// </summary>
		internal XL3LastCubeUpdate(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3LastCubeUpdate", AppSettings.XL3LastCubeUpdateVolatile ? Volatility.Volatile : Volatility.Invariant, ValueType.Text)
		{
		}

	}
}
