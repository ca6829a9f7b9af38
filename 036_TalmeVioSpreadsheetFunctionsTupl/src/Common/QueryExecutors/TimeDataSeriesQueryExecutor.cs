/*
 * Fills the column axis of a data series report with a run of time members counted from a start
 * member.
 */
using System;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors
{
	internal abstract class TimeDataSeriesQueryExecutor : DataSeriesQueryExecutor
	{
		protected TimeDataSeriesQuery TimeQuery
		{
			get { return (TimeDataSeriesQuery)query; }
		}

		public TimeDataSeriesQueryExecutor(TimeDataSeriesQuery query) : base(query) { }

		protected override void AddColumns(DataEngine dataEngine, Report rep)
		{
			var dim = rep.FindDimension(TimeQuery.TimeHierarchy);
			dim.Move(Axes.Columns);

			// The start member name is normalised for the time hierarchy before the member is
			// created.
			var startMemberName = dataEngine.FixMemberName(rep.Connection, TimeQuery.StartMember, TimeQuery.TimeHierarchy);
			var member = dataEngine.InitMember(rep.Connection, startMemberName);

			// The sign of Count picks the direction, and its size less one is passed on: Count -3
			// gives PrevX with 2, and Count 3 gives NextX with 2.
			var memberSelectionType = (TimeQuery.Count < 0) ? MemberSelectionType.PrevX : MemberSelectionType.NextX;
			var memSel = new MemberSelection(member, memberSelectionType, Math.Abs(TimeQuery.Count) - 1);

			dim.MemberSelections.Add(memSel);
		}
	}
}
