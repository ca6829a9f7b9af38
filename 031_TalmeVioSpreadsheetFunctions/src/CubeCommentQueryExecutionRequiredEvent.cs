/*
 * Delegate type for handlers an IQueryOptimiser calls when a cube comment query needs executing.
 */
namespace TalmeVio.SpreadsheetFunctions
{
	public delegate void CubeCommentQueryExecutionRequiredEvent(IQueryOptimiser sender, CubeCommentQueryExecutionRequiredEventArgs e);
}
