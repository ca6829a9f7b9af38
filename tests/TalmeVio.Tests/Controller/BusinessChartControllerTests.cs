/*
 * Two checks on BusinessChartController. Rebuilding a chart's templates for its chart type must
 * leave a lolliplot series' own marker size and style in place. GuessData, started from one cell,
 * must find the data block around that cell and report whether its top row holds headers.
 */
using System.Threading.Tasks;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using Xunit;

namespace TalmeVio.Tests.Controller
{
	public class BusinessChartControllerTests
	{
		[Fact]
		public void TrendLolliplotKeepsItsMarkerSizeAndStyle()
		{
			// A Trend chart has a Value part holding a lolliplot series, formatted with a size-14 circle marker; the
			// part type supplies no marker size or style of its own.
			var chart = new TalmeVio.Excel.Model.BusinessChart();
			var part = new TalmeVio.Excel.Model.BusinessChartPart(false) { ChartType = BusinessChartPart.ChartTypes.Value };
			chart.Parts.Add(part);
			var series = new BusinessChartSeries { ChartType = SeriesChartType.Column, ChartTypeEx = SeriesChartTypeEx.Lolliplot };
			series.Styles["series"] = new CustomSeriesTemplate { MarkerSize = 14, MarkerStyle = MarkerStyle.Circle };
			part.Series.Add(series);

			new BusinessChartController(null, null, chart).SetupTemplatesForChartType();

			Assert.Equal(14, series.Styles["series"].MarkerSize);
			Assert.Equal(MarkerStyle.Circle, series.Styles["series"].MarkerStyle);
		}

		[Fact]
		public void GuessDataTakesTheBlockUpToTheBlankCellsAroundIt()
		{
			var book = StandInWorkbook.Create(out _);
			var cells = book.Worksheets[0].Cells;
			cells["B2"].Value = "Month";
			cells["C2"].Value = "Sales";
			cells["B3"].Value = "Jan";
			cells["C3"].Value = 10.0;
			cells["B4"].Value = "Feb";
			cells["C4"].Value = 12.0;

			Range data = null;
			var hasHeaders = false;
			// GuessData runs on a pool thread with a 5-second limit, so a hang fails the test
			// instead of blocking the run. Its third out value is discarded.
			Assert.True(Task.Run(() => BusinessChartController.GuessData(cells["C3"], BusinessChart.ChartDefs.Trend, out data, out hasHeaders, out _)).Wait(5000));

			// From C3, the expected block stops at the empty row 1, column A, row 5 and column D,
			// which gives B2:C4. Its text top row above the numbers is expected to count as
			// headers.
			Assert.Equal("B2:C4", data.GetAddress(false, false));
			Assert.True(hasHeaders);
		}
	}
}
