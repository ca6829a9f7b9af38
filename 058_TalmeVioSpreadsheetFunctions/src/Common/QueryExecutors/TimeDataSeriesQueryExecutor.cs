using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.Common.QueryExecutors
{
	/// <summary>
	/// To execute defined series queries that use the olap data source.
	/// </summary>
	/// 
	/// <remarks>
	/// This handles the two pass of a <see cref="TimeDataSeriesQuery"/>,
	/// using an instance of a <see cref="Report"/>.
	/// </remarks>
	internal abstract class TimeDataSeriesQueryExecutor : DataSeriesQueryExecutor
	{
		protected TimeDataSeriesQuery TimeQuery => (TimeDataSeriesQuery)query;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public TimeDataSeriesQueryExecutor(TimeDataSeriesQuery query)
			: base(query)
		{
		}

		protected override void AddColumns(DataEngine dataEngine, Report rep)
		{
			var dimension = rep.FindDimension(TimeQuery.TimeHierarchy);
			dimension.Move(Axes.Rows);

			// The start member name is normalised for the time hierarchy before the member is
			// built.
			var startMember = dataEngine.FixMemberName(rep.Connection, TimeQuery.StartMember, TimeQuery.TimeHierarchy);
			var m = dataEngine.InitMember(rep.Connection, startMember);
			// A negative count reads backwards from the start member, a positive one forwards.
			var type = TimeQuery.Count < 0 ? MemberSelectionType.PrevX : MemberSelectionType.NextX;
			// The selection counts members beyond the start, so a count of 3 or -3 gives the start
			// member plus two more; a count of 0 gives an offset of -1.
			var sel = new MemberSelection(m, type, System.Math.Abs(TimeQuery.Count) - 1);
			dimension.MemberSelections.Add(sel);
		}
	}
}
