/*
 * Spreadsheet function that passes a members hierarchy, a measure, a transaction hierarchy and the
 * calling cell's location to Queries.CalcBasketAnalysis, and returns the resulting text.
 */
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.SpreadsheetFunctions.AnalysisServices;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using TalmeVio.Data.Access;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3CalcBasketAnalysis : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result))
                {
                    return;
                }

				// Slot 0 is the members hierarchy, slot 1 the measure and slot 2 the transaction
				// hierarchy; all three must be text.
				if (!CheckMandatoryArguments(arguments, result, new[] { 0, 1, 2 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
				{
					return;
				}

				string membersHier = arguments[0].Text;
				string measure = arguments[1].Text;
				string transactHier = arguments[2].Text;
				// Stop circular reference
				result.Text = Queries.CalcBasketAnalysis(membersHier, measure, transactHier, arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);

				// Listeners are notified only when the query returns; a thrown exception skips
				// notification.
				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (MetadataException)
            {
                // A MetadataException yields the text #mem!, while any other exception is logged
                // and reported as #REF!.
                result.Text = "#mem!";
            }
            catch (System.Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.Ref;
            }
        }
        /// <summary>
        /// Registered as Prefix plus XL3CalcBasketAnalysis, with invariant volatility and a text
        /// result.
        /// </summary>
        internal XL3CalcBasketAnalysis(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3CalcBasketAnalysis", Volatility.Invariant, ValueType.Text)
        {
        }
    }
}
