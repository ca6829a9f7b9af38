/*
 * Decides from a report's data source type, query and flags whether it can use a tabular tree and
 * whether it can and should run queries for children.
 */
using System.Linq;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Model
{
	public static class IDrillableReportExtensions
	{
		public static bool GetCanRunQueryForChildren(this IDrillableReport report)
		{
			if (report.DataSourceType == DataSourceTypes.Cube || report.CanUseTabularTree ||
				report.DataSourceType == DataSourceTypes.PivotViewSource)
				return true;

			return false;
		}

		public static bool GetCanUseTabularTree(this IDrillableReport report)
		{
			if (report.DataSourceType != DataSourceTypes.TableQuery)
				return false;
			var tq = report.Query as TabularReport;
			if (tq == null)
				return false;
			var firstColumn = tq.SelectColumns.FirstOrDefault();
			// Only the first selected column is checked; an empty column list gives null, so the
			// result is false.
			if (firstColumn is HierarchyColumn) return true;

			return false;
		}

		public static bool GetShouldRunQueryForChildren(this IDrillableReport report)
		{
			// Both the report's own flag and its capability property must be true.
			return report.RunQueryForChildren && report.CanRunQueryForChildren;
		}
	}
}
