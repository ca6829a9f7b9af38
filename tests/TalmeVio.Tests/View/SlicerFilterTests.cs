using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Model;
using TalmeVio.View.DimensionSlice;
using Xunit;

namespace TalmeVio.Tests.View
{
	public class SlicerFilterTests
	{
		[Fact]
		public void AnExcludedRelationalSlicerIsNotOfferedForItsCompatibleHierarchy()
		{
			// A workbook holding one SQL slicer made compatible with a cube hierarchy, as the slicer pickers list it when
			// linking another slicer to that hierarchy.
			var book = StandInWorkbook.Create(out _);
			var slicer = new DimensionSlicer { DataSourceType = DataSourceTypes.TableQuery, Query = new SqlQuery { CompatibleHierarchy = "[Time].[Year]" } };
			book.DimensionSlicers.Add(new WorkbookDimensionSlicer(slicer));

			var filter = new SlicerFilter(book);

			Assert.Same(slicer, Assert.Single(filter.GetCubeSlicers("[Time].[Year]")));
			// Excluding the slicer itself leaves nothing.
			Assert.Empty(filter.GetCubeSlicers("[Time].[Year]", slicer));
		}
	}
}
