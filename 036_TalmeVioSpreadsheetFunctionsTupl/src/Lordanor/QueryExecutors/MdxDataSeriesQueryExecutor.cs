using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;
using System.Linq;


namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Lordanor.QueryExecutors
{
	internal class MdxDataSeriesQueryExecutor : Common.QueryExecutors.MdxDataSeriesQueryExecutor
	{
		public MdxDataSeriesQueryExecutor(MdxDataSeriesQuery query) : base(query) { }

		protected override void AddRowTuples(DataEngine dataEngine, Report rep, bool[] CommonMems)
		{
			AddRowTuples(query, rep, CommonMems);
		}

		/// <summary>
		/// Also used by the time data series executor, which derives from a different class, so inheritance cannot be used to share this.
		/// </summary>
		internal static void AddRowTuples(DataSeriesQuery query, Report rep, bool[] CommonMems)
		{
			var ts = new TupleArray();
			ts.Orientation = Axes.Rows;
			// Only hierarchies that differ between tuples go on the rows; common ones were already
			// moved to the filter axis, so each row tuple is one member shorter per common
			// hierarchy.
			ts.Dimensionality = new StringArrayVariable(query.Hierarchies.Where((string un, int idx) => !CommonMems[idx]).ToArray());
			var tsVals = new string[query.Tuples.Count, ts.Dimensionality.Value.Length];

			// Loop round the tuples, removing any which are common.
			for (int i = 0; i < query.Tuples.Count; i++)
			{
				// k indexes the compacted row tuple, so for CommonMems {true,false,true} the tuple
				// {a,b,c} becomes {b}.
				int k = 0;
				for (int j = 0; j < CommonMems.Length; j++)
				{
					if (!CommonMems[j])
					{
						tsVals[i, k] = query.Tuples[i][j];
						k++;
					}
				}
			}
			ts.Tuples = new StringVariableArray2D(tsVals);

			var ms = new MemberSet();
			// One member set holding every remaining tuple keeps the row positions in the same
			// order as query.Tuples, which OnAfterCells relies on.
			ms.MemberSelections.Add(new MemberSelection(ts, MemberSelectionType.Member, 0));
			rep.Axes[Axes.Rows].MemberSets.Add(ms);
		}
	}
}
