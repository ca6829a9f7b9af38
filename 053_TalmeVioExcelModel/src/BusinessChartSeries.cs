/*
 * An Excel chart series that meets the business-chart series contract with fixed answers:
 * auto-detected chart type, included in auto scaling, no unique X values, plus settable Y values
 * and series type.
 */
using TalmeVio.Model.Charting;

namespace TalmeVio.Excel.Model
{
    internal class BusinessChartSeries : TalmeVio.Excel.Model.Charting.Series, TalmeVio.Model.IBusinessChartSeries
    {
        public BusinessChartSeries(string name)
            : base(TalmeVio.Excel.Model.Charting.Series.NewSeries(name))
        {
        }

        public SeriesChartTypeEx TypeEx { get { return SeriesChartTypeEx.AutoDetect; } }

        public bool IgnoreForAutoScaling { get { return false; } }

        public bool HasUniqueXValues { get { return false; } }

        public double?[] YValues { get; set; }

        public SeriesTypes SeriesType { get; set; }

        /// <summary>
        /// The auto-scaling interface reaches the underlying chart series through this member,
        /// which is simply this object.
        /// </summary>
        Series TalmeVio.Model.Charting.IAutoScaleSeries.Series { get { return this; } }
    }
}
