using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Common.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.Dorrilia.QueryExecutors
{
	/// <summary>
	/// A range of tuples executer.
	/// </summary>
	internal class LookupQueryExecutor : LookupQueryExecutorByCrossjoin
	{
		public LookupQueryExecutor(LookupQuery query) : base(query)
		{
		}

		protected override string[] GetHierarchyUniqueNames(DataEngine dataEngine, Connection conn)
		{
			var hierNames = base.GetHierarchyUniqueNames(dataEngine, conn);
			// get dim -> hier pairs
			var dimToHierDict = dataEngine.GetDimensions(conn)
				.ToDictionary(d => d["DIMENSION_UNIQUE_NAME"], d => d["DEFAULT_HIERARCHY"], System.StringComparer.OrdinalIgnoreCase);
			// Names that are dimensions are replaced by their default hierarchy; names that are
			// not found stay as they are.
			for (int i = 0; i < hierNames.Length; i++)  // dims map to the default
			{
				if(dimToHierDict.TryGetValue(hierNames[i], out string hier))
				{
					hierNames[i] = hier;
				}
			}

			return hierNames;
		}

		/// <remarks>
		/// Dorrilia version only has two axes (rows, columns) for values so just put measures where rows are expected. 
		/// Also, empty tuples are always removed and are not configurable, which permits this simplification
		/// as query reading does not need to consider them.
		/// </remarks>
		protected override void CheckReport(Report rep)
		{
			var measDim = rep.MeasuresDimension;
			// An array query puts measures on the measures axis, which this source does not
			// support.
			if (measDim.Dimensions.Axis.ID == Axes.Measures)  // this is an array query - measure is on the columns
			{
				// force a measure to satisfy AP "axes": MSR, ROWS, COLUMNS
				measDim.MemberSelections.Add(new MemberSelection(new DefaultMember(), MemberSelectionType.Member, 0));
				// The measure dimension must hold a default member before it leaves the measures
				// axis, or the query would have no measure.
				measDim.Move(Axes.Unused);    // move measure dim off the measures axis first
			}
			// ensure both these axes exist to satisfy vqm data provider - not have a 2nd axis
			rep.Axes[Axes.Rows].NonEmpty = rep.Axes[Axes.Columns].NonEmpty = false;
		}
	}

}
