using Serilog;
using TalmeVio.Features;
using TalmeVio.ViewModel;
using Xunit;
using static TalmeVio.Model.BusinessTableTemplate;

namespace TalmeVio.Tests.ViewModel
{
	public class PredfinedTemplateTests
	{
		// ActualPlanForecastOverTime ends on a forecast period and ActualsTrendWithPeriod shows forecast
		// months after the period: the template screen
		// must ask for the forecast rule, or the column build reads a forecast selection that was never asked for.
		[Theory]
		[InlineData(PredefinedTypes.ActualPlanForecastOverTime)]
		[InlineData(PredefinedTypes.ActualsTrendWithPeriod)]
		public void ATemplateWithForecastColumnsAsksForTheForecast(PredefinedTypes type)
		{
			var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
			var ctx = new ApplicationContext(null, null, new TalmeVio.Excel.Model.Settings.UserSettings(), null, null, logger, new LaunchDarklyFeatureService(null));

			var template = new PredfinedTemplate(ctx, type, type.ToString());

			Assert.True(template.HasForecast);
			Assert.True(template.HasActual);
		}
	}
}
