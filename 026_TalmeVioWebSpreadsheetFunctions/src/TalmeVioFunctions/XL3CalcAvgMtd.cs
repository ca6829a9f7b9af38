/*
 * Spreadsheet function that hands a measure, a month hierarchy and the calling cell's location to
 * Queries.CalcAvgMtd, and shows the returned text.
 */
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.SpreadsheetFunctions.AnalysisServices;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using TalmeVio.Data.Access;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3CalcAvgMtd : XL3FunctionBase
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

				// The argument order is measure first, then hierarchy, which is the reverse of
				// XL3Calc7DayAvg. Both must be text.
				string measure = arguments[0].Text;
				string monthHier = arguments[1].Text;
				// Stop circular reference
				result.Text = Queries.CalcAvgMtd(measure, monthHier, arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);

				// The call event is raised only on a successful query; both catch paths skip it.
				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (MetadataException)
            {
                // A MetadataException yields the text #mem!, while other exceptions are logged and
                // shown as #REF!.
                result.Text = "#mem!";
            }
            catch (System.Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.Ref;
            }
        }
        /// <summary>
        /// The registered name is Prefix plus XL3CalcAvgMtd, with invariant volatility.
        /// </summary>
        internal XL3CalcAvgMtd(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3CalcAvgMtd", Volatility.Invariant, ValueType.Text)
        {
        }
    }
}
