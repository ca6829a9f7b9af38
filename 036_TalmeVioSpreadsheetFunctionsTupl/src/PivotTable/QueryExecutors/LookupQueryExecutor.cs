namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable.QueryExecutors
{
    using TalmeVio.SpreadsheetFunctions.Queries;

    /// <summary>
    /// Executes a lookup query using PivotTable
    /// </summary>
    internal class LookupQueryExecutor : Common.QueryExecutors.LookupQueryExecutorByPivotTable
    {
        /// <summary>
        /// Adds nothing of its own; all work is done by the shared PivotTable lookup executor.
        /// </summary>
        public LookupQueryExecutor(LookupQuery query)
            : base(query)
        { }
    }
}
