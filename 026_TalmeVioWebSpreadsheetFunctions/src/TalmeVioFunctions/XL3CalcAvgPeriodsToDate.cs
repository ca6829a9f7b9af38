/*
 * Spreadsheet function that passes a measure, a time level, a periods hierarchy and the caller's
 * worksheet, column and row to Queries.CalcAvgPeriodsToDate, and returns the resulting text.
 */
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.SpreadsheetFunctions.AnalysisServices;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using TalmeVio.Data.Access;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3CalcAvgPeriodsToDate : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result))
                {
                    return;
                }

				// All three arguments must be text; any other type stops evaluation before the
				// query runs.
				if (!CheckMandatoryArguments(arguments, result, new[] { 0, 1, 2 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
				{
					return;
				}

				string measure = arguments[0].Text;
				string timeLevel = arguments[1].Text;
				string periodsHier = arguments[2].Text;
				// Stop circular reference
				result.Text = Queries.CalcAvgPeriodsToDate(measure, timeLevel, periodsHier, arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);

				// Signalled only when the query completes; an exception jumps past this block.
				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (MetadataException)
            {
                // A MetadataException becomes the text #mem! rather than an error value; every
                // other exception ends as #REF! after logging.
                result.Text = "#mem!";
            }
            catch (System.Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.Ref;
            }
        }
        /// <summary>
        /// Registered as Prefix followed by XL3CalcAvgPeriodsToDate, with invariant volatility and
        /// a text result.
        /// </summary>
        internal XL3CalcAvgPeriodsToDate(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3CalcAvgPeriodsToDate", Volatility.Invariant, ValueType.Text)
        {
        }
    }
}
