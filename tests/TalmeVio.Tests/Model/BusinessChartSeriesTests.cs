/*
 * Checks that RelatedMeasure round-trips through the Xml property: one series writes it and a
 * fresh series reads it back.
 */
using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class BusinessChartSeriesTests
	{
		[Fact]
		public void RelatedMeasureSurvivesSaveAndLoad()
		{
			var saved = new BusinessChartSeries { RelatedMeasure = "[Measures].[Sales]" };

			var loaded = new BusinessChartSeries();
			loaded.Xml = saved.Xml;

			Assert.Equal("[Measures].[Sales]", loaded.RelatedMeasure);
		}
	}
}
