/*
 * Delegate type for handlers an IQueryOptimiser calls when a DAX query needs executing.
 */
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions
{
	public delegate void DaxQueryExecutionRequiredEvent(IQueryOptimiser sender, DaxQueryExecutionRequiredEventArgs e);
}
