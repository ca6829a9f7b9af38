/*
 * Lordanor time-series executor whose row axis is built by the same static routine as the MDX
 * data-series executor, so both put the non-common tuple members on rows.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.SpreadsheetFunctions.Lordanor.QueryExecutors
{
    internal class TimeDataSeriesQueryExecutor : TalmeVio.SpreadsheetFunctions.Common.QueryExecutors.TimeDataSeriesQueryExecutor
    {
        public TimeDataSeriesQueryExecutor(Queries.TimeDataSeriesQuery query) : base(query) { }

        protected override void AddRowTuples(DataEngine dataEngine, Report rep, bool[] CommonMems)
        {
            MdxDataSeriesQueryExecutor.AddRowTuples(query, rep, CommonMems);
        }
    }
}
