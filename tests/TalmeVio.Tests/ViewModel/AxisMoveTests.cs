/*
 * Checks the static drag-and-drop handlers on small reports. A hierarchy dropped before a
 * neighbour on another axis moves there and clears that axis's member sets. A drop on a
 * single-select axis sends the axis's previous hierarchy back to the source axis. The business
 * chart series handler is checked to swap the same way.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.View;
using TalmeVio.ViewModel.ReportDefinition;
using Xunit;

namespace TalmeVio.Tests.ViewModel
{
	public class AxisMoveTests
	{
		/// <summary>
		/// Builds a report with the given hierarchies on rows and columns, plus one empty member
		/// set on columns, so the tests can see whether a move clears member sets.
		/// </summary>
		private static Report Grid(string[] rows, string[] columns)
		{
			var report = new Report();
			foreach (var un in rows)
				report.Axes[Axes.Rows].Dimensions.Add(new Dimension { UniqueName = un });
			foreach (var un in columns)
				report.Axes[Axes.Columns].Dimensions.Add(new Dimension { UniqueName = un });
			report.Axes[Axes.Columns].MemberSets.Add(new MemberSet());
			return report;
		}

		/// <summary>
		/// The unique names on an axis, in order.
		/// </summary>
		private static string[] On(Report report, Axes axis) => report.Axes[axis].Dimensions.Select(d => d.UniqueName).ToArray();

		[Fact]
		public void ADroppedHierarchyLandsBeforeItsNeighbourOrSwapsPlacesOnASingleSelectAxis()
		{
			// Dropped on the columns before [Date]: the columns lose their member sets, and both axes are redrawn.
			var report = Grid(new[] { "[Region]", "[Product]" }, new[] { "[Date]" });
			// The arguments are the dragged names, no OLAP nodes, the hierarchy to drop before,
			// the target axis and the single-select flag. The result lists the axes to redraw,
			// target first.
			var redraw = AxisViewModel.MoveObjects(new AxisViewModel.MoveObjectsEventArgs(new List<string> { "[Product]" }, new List<DragDropOlapNode>(), "[Date]", Axes.Columns, false), null, report).ToArray();
			Assert.Equal(new[] { "[Product]", "[Date]" }, On(report, Axes.Columns));
			Assert.Equal(new[] { "[Region]" }, On(report, Axes.Rows));
			Assert.Empty(report.Axes[Axes.Columns].MemberSets);
			Assert.Equal(new[] { Axes.Columns, Axes.Rows }, redraw);

			// A single-select axis holds one hierarchy: the one it held goes back where the dropped one came from.
			report = Grid(new[] { "[Region]" }, new[] { "[Date]" });
			// [Date] goes to the rows, where [Region] came from, so each axis still holds one
			// hierarchy.
			AxisViewModel.MoveObjects(new AxisViewModel.MoveObjectsEventArgs(new List<string> { "[Region]" }, new List<DragDropOlapNode>(), null, Axes.Columns, true), null, report);
			Assert.Equal(new[] { "[Region]" }, On(report, Axes.Columns));
			Assert.Equal(new[] { "[Date]" }, On(report, Axes.Rows));
		}

		[Fact]
		public void TheHierarchySwappedOffASingleSelectAxisJoinsTheOthersOnTheSourceAxis()
		{
			var report = Grid(new[] { "[Region]", "[Product]" }, new[] { "[Date]" });
			// With two hierarchies on rows, [Date] is added after [Product], the one left behind.
			AxisViewModel.MoveObjects(new AxisViewModel.MoveObjectsEventArgs(new List<string> { "[Region]" }, new List<DragDropOlapNode>(), null, Axes.Columns, true), null, report);
			Assert.Equal(new[] { "[Region]" }, On(report, Axes.Columns));
			Assert.Equal(new[] { "[Product]", "[Date]" }, On(report, Axes.Rows));

			// A business chart's series axis swaps the same way.
			report = Grid(new[] { "[Region]", "[Product]" }, new[] { "[Date]" });
			BusinessChartSeriesViewModel.MoveObjects(new BusinessChartSeriesViewModel.MoveObjectsEventArgs(new List<string> { "[Region]" }, new List<DragDropOlapNode>(), null, Axes.Columns, true), null, report);
			Assert.Equal(new[] { "[Region]" }, On(report, Axes.Columns));
			Assert.Equal(new[] { "[Product]", "[Date]" }, On(report, Axes.Rows));
			// The swap puts nothing on the filters.
			Assert.Empty(On(report, Axes.Filters));
		}
	}
}
