/*
 * Places a data-series query's tuples on the report's row axis, keeping only the hierarchies not
 * marked common. The static form is shared with the time-series executor.
 */
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.SpreadsheetFunctions.Lordanor.QueryExecutors
{
    internal class MdxDataSeriesQueryExecutor : TalmeVio.SpreadsheetFunctions.Common.QueryExecutors.MdxDataSeriesQueryExecutor
    {
        public MdxDataSeriesQueryExecutor(Queries.MdxDataSeriesQuery query) : base(query) { }

        protected override void AddRowTuples(DataEngine dataEngine, Report rep, bool[] CommonMems)
        {
            AddRowTuples(query, rep, CommonMems);
        }

        /// <summary>
        /// CommonMems, query.Hierarchies and each tuple are indexed together, so they must all have
        /// the same length. With hierarchies [A,B,C] and flags [true,false,false], the axis has
        /// dimensions [B,C] and the tuple (a1,b1,c1) becomes (b1,c1).
        /// </summary>
        internal static void AddRowTuples(Queries.DataSeriesQuery query, Report rep, bool[] CommonMems)
        {
            // Add the series selection
            var rowTuples = new TupleArray();
            rowTuples.Orientation = Axes.Rows;
            rowTuples.Dimensionality = new StringArrayVariable(query.Hierarchies
                                            .Where((un, idx) => !CommonMems[idx])
                                            .ToArray());

            var tuplesData = new string[query.Tuples.Count, rowTuples.Dimensionality.Value.Length];

            for (int r = 0; r < query.Tuples.Count; r++)
            {
                var col = 0;

                //Don't add the common members
                for (int i = 0; i < CommonMems.Length; i++)
                {
                    if (!CommonMems[i])
                    {
                        tuplesData[r, col] = query.Tuples[r][i];
                        // col advances only for kept positions, which packs the kept members to
                        // the left of each row.
                        col++;
                    }
                }
            }

            rowTuples.Tuples = new StringVariableArray2D(tuplesData);

            var ms = new MemberSet();
            ms.MemberSelections.Add(new MemberSelection(rowTuples));
            // All rows go into a single member set added to the existing row axis.
            rep.Axes[Axes.Rows].MemberSets.Add(ms);
        }
    }
}
