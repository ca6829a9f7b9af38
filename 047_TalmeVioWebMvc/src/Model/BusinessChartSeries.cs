/*
 * Adapts a web chart series to the business-chart and auto-scaling series interfaces, reporting a
 * fixed column chart type, always taking part in auto-scaling, and returning itself as the series
 * that auto-scaling works on.
 */
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Web.Mvc.Model.Charting;

namespace TalmeVio.Web.Mvc.Model
{
	internal class BusinessChartSeries : Charting.Series, IBusinessChartSeries, IAutoScaleSeries
	{
		public BusinessChartSeries(string name)
			: base(NewSeries(name))
		{

		}

		public SeriesChartTypeEx TypeEx => SeriesChartTypeEx.Column;

        public bool IgnoreForAutoScaling => false;

        public bool HasUniqueXValues => false;

        public double?[] YValues { get; set; }

		public SeriesTypes SeriesType { get; set; }

		TalmeVio.Model.Charting.Series IAutoScaleSeries.Series => this;
	}
}
