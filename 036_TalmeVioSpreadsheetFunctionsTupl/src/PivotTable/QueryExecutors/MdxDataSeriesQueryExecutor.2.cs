/*
 * Supplies the row axis for the shared MDX data-series executor. It builds one tuple set over the
 * hierarchies not flagged as common, with a row tuple for each query tuple, so row i corresponds
 * to query tuple i. Each row member is resolved through the data engine on the report's
 * connection.
 */
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable.QueryExecutors
{
    internal class MdxDataSeriesQueryExecutor : Common.QueryExecutors.MdxDataSeriesQueryExecutor
    {
        public MdxDataSeriesQueryExecutor(MdxDataSeriesQuery query) : base(query)
        {
        }

        protected override void AddRowTuples(DataEngine dataEngine, Report rep, bool[] CommonMems)
        {
            var rowMemberTuples = new TupleSet();
            rowMemberTuples.Dimensionality = query.Hierarchies.Where((un, idx) => !CommonMems[idx]).ToArray();
            var rowMemberSet = new MemberSet();
            rowMemberSet.MemberSelections.Add(new MemberSelection(rowMemberTuples, default(MemberSelectionType), 0));
            rep.Axes[Axes.Rows].MemberSets.Add(rowMemberSet);

            for (int i = 0; i < query.Tuples.Count; i++)
            {
                var rowTuple = new Tuple();
                rowMemberTuples.Add(rowTuple);

                // Members are added in hierarchy order, matching the Dimensionality built above.
                for (int j = 0; j < CommonMems.Length; j++)
                {
                    if (!CommonMems[j])
                    {
                        var mem = dataEngine.InitMember(rep.Connection, query.Tuples[i][j]);
                        rowTuple.Selections.Add(mem);
                    }
                }
            }
        }
    }
}
