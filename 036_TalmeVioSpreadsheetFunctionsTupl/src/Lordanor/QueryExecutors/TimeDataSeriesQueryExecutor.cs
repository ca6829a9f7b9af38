/*
 * Supplies row tuples for a time data series query through the MDX data series executor's static
 * helper, because this class derives from a different base.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Lordanor.QueryExecutors
{
	internal class TimeDataSeriesQueryExecutor : Common.QueryExecutors.TimeDataSeriesQueryExecutor
	{
		public TimeDataSeriesQueryExecutor(TimeDataSeriesQuery query) : base(query) { }

		protected override void AddRowTuples(DataEngine dataEngine, Report rep, bool[] CommonMems)
		{
			MdxDataSeriesQueryExecutor.AddRowTuples(query, rep, CommonMems);
		}
	}
}
