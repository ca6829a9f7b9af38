/*
 * Runs a ranking query by letting the ranking generator build a report, then reading the result
 * through reader callbacks. Member unique names from axis 1 and the cell values are collected in
 * two parallel lists. Gaps are filled with null, so each value sits at its member's position.
 * OnEnd hands both lists to the query. OnBeforeAxes must run first, since it creates the lists and
 * resets the cell index.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.QueryGenerators;

namespace TalmeVio.SpreadsheetFunctions.PivotTable.QueryExecutors
{
	internal class RankingQueryExecutor : QueryReaderHandler
	{
		private RankingQuery _rq;

		private List<string> m_RetrievedMembers;
		private List<double?> m_RetrievedValues;
		private int m_LastCellIndex;

		internal RankingQueryExecutor ( RankingQuery rq )
		{
			_rq = rq;
		}
		internal void ExecuteReader ( DataEngine dataEngine, Connection conn, IDictionary<string, List<WithMember>> withMembers, IDictionary<string, CalcMemberFunctionBase> calcMembers )
		{

			RankingQueryGenerator qg = new RankingQueryGenerator ( dataEngine, conn, _rq );
			qg.BuildReport ( withMembers, calcMembers );

			dataEngine.ExecuteQueryReader ( qg.Report, this );
		}

		public override bool ReadAxes { get { return true; } }
		public override bool ReadCellData { get { return true; } }

		public override void OnBeforeAxes ()
		{
			m_LastCellIndex = -1;
			m_RetrievedMembers = new List<string> ();
			m_RetrievedValues = new List<double?> ();
		}

		public override void OnAxes ( int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties )
		{
			if ( Axis == 1 )
				m_RetrievedMembers.Add ( UniqueName );
		}

		public override void OnCell ( int CellIndex, double? Value, string FormatString, Collections.OrderedDictionary<string, string> Properties )
		{
			// The reader can skip cells: if the last index was 0 and the next is 3, nulls are
			// added for positions 1 and 2 before the value.
			for ( int ix = m_LastCellIndex + 1; ix < CellIndex; ++ix )
			{
				m_RetrievedValues.Add ( null );
			}
			m_RetrievedValues.Add ( Value );
			m_LastCellIndex = CellIndex;
		}

		public override void OnAfterCells ()
		{
			// Pads any trailing missing cells so there is at least one value per retrieved member.
			while ( m_RetrievedValues.Count < m_RetrievedMembers.Count )
			{
				m_RetrievedValues.Add ( null );
			}
		}

		public override void OnEnd ()
		{
			_rq.RetrievedMembers = m_RetrievedMembers;
			_rq.RetrievedValues = m_RetrievedValues;
		}
	}

}
