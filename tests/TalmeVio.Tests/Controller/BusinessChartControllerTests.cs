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
	}
}
