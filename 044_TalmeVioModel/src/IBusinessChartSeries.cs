using TalmeVio.Model.Charting;

namespace TalmeVio.Model
{
    /// <summary>	Interface for a business chart series. </summary>
    public interface IBusinessChartSeries : IAutoScaleSeries, ITypedSeries
    {
        /// <summary>	The Y values of the series. </summary>
        double?[] YValues { get; set; }
    }
}
