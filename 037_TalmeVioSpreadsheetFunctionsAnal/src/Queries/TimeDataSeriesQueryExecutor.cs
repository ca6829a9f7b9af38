/*
 * Narrows the data-series executor so that its set is the last Count periods ending at StartMember
 * on TimeHierarchy; everything else is inherited.
 */
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries
{
    class TimeDataSeriesQueryExecutor : DataSeriesQueryExecutor
    {
        readonly TimeDataSeriesQuery m_tdsq;

        internal TimeDataSeriesQueryExecutor(TalmeVio.Model.Workbook wb, TimeDataSeriesQuery tdsq)
            : base(wb, tdsq)
        {
            m_tdsq = tdsq;
        }

        internal TimeDataSeriesQuery TimeDataSeriesQuery
        {
            get { return m_tdsq; }
        }

        protected override string BuildSetExpression(DataEngine de, Connection conn)
        {
            string HierName = Data.AnalysisServices.DataAccessorBase.FixHierarchyNameInternal(TimeDataSeriesQuery.TimeHierarchy);
            return " LastPeriods(" + TimeDataSeriesQuery.Count.ToString() + ", " + de.FixMemberName(conn, TimeDataSeriesQuery.StartMember, HierName) + " )";
        }
    }
}
