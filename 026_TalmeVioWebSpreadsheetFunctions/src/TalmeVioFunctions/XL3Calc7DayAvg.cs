/*
 * Spreadsheet function that passes a days hierarchy, a measure and the calling cell's worksheet,
 * column and row to Queries.Calc7DayAvg, and returns the resulting text.
 */
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.SpreadsheetFunctions.AnalysisServices;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using TalmeVio.Data.Access;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3Calc7DayAvg : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result))
                {
                    return;
                }

				if (!CheckMandatoryArguments(arguments, result, new[] { 0, 1 }, new[] { ValueType.Text, ValueType.Text }))
				{
					return;
				}

				// Arguments 0 and 1 must both be text; otherwise CheckMandatoryArguments ends
				// evaluation.
				string daysHier = arguments[0].Text;
				string measure = arguments[1].Text;
				// Stop circular reference
				result.Text = Queries.Calc7DayAvg(daysHier, measure, arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);

				// The call event fires only after the query returns, because an exception skips
				// straight to a catch block.
				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (MetadataException)
            {
                // A MetadataException gives the text #mem! instead of an error value. Any other
                // exception is logged at verbose level and becomes #REF!.
                result.Text = "#mem!";
            }
            catch (System.Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.Ref;
            }
        }
        /// <summary>
        /// Registered as Prefix followed by XL3Calc7DayAvg, with invariant volatility and a text
        /// result.
        /// </summary>
        internal XL3Calc7DayAvg(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3Calc7DayAvg", Volatility.Invariant, ValueType.Text)
        {
        }
    }
}
