using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View.SmallMultipleCharts;
using Xunit;

namespace TalmeVio.Tests.View
{
	public class SmallMultipleChartBuilderTests
	{
		[Fact]
		public void WaterfallSetupGivesBackTheSeriesAxisNonEmptySetting()
		{
			ServiceProvider.RegisterType<TalmeVio.Model.BusinessChart, TalmeVio.Excel.Model.BusinessChart>();
			var smc = new TalmeVio.Excel.Model.SmallMultipleChart { CustomChartType = SmallMultipleChart.CustomChartTypes.Business, Report = new Report() };
			var part = smc.BusinessChart.Parts.CreatePart();
			part.ChartType = BusinessChartPart.ChartTypes.Waterfall;
			smc.BusinessChart.Parts.Add(part);
			smc.SeriesAxis.NonEmpty = true;

			// The setup turns it off so that empty series still show, and the restore must put it back.
			new SmallMultipleChartBuilder(null, smc).SetupReport(null, () => Assert.False(smc.SeriesAxis.NonEmpty));

			Assert.True(smc.SeriesAxis.NonEmpty);
		}
	}
}
