/*
 * Customises how the shared data-series executor places row tuples for pivot-table queries.
 * AddRowTuples builds one row-axis tuple set whose dimensionality is the non-common hierarchies.
 * It adds one tuple per query tuple, with members initialised through the data engine in hierarchy
 * order, and leaves common hierarchies out.
 */
using System.Linq;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data.PivotTable;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.Common.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.PivotTable.QueryExecutors
{
	internal class MdxDataSeriesQueryExecutor : TalmeVio.SpreadsheetFunctions.Common.QueryExecutors.MdxDataSeriesQueryExecutor
	{
		public MdxDataSeriesQueryExecutor (MdxDataSeriesQuery query) : base (query) { }


		protected override void AddRowTuples ( DataEngine dataEngine, Report rep, bool[] CommonMems )
		{
			// y-axis tuple set
			TupleSet YAxis = new TupleSet ();
			
			YAxis.Dimensionality = query.Hierarchies.Where ( ( un, idx ) => !CommonMems[idx] ).ToArray ();

			MemberSet ms = new MemberSet ();
			ms.MemberSelections.Add ( new MemberSelection ( YAxis ) );
			rep.Axes [Axes.Rows].MemberSets.Add ( ms );

			// Row tuples are added in the order of query.Tuples.
			for ( int ix = 0; ix < query.Tuples.Count; ++ix )
			{
				Tuple tup = new Tuple ();
				YAxis.Add ( tup );

				for ( int col = 0; col < CommonMems.Length; col++ )
				{
					if ( !CommonMems[col] )
					{
						Member mem = dataEngine.InitMember ( rep.Connection, query.Tuples[ix][col] );

						tup.Selections.Add ( mem );
					}
				}

			}
		}
	}
}
