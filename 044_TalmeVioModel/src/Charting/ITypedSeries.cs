namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// A series that says what kind of data it carries (data, reference line, trendline...).
    /// </summary>
    public interface ITypedSeries
    {
        SeriesTypes SeriesType { get; set; }
    }

    /// <summary>
    /// A series whose values take part in working out the axes' automatic scale.
    /// </summary>
    public interface IAutoScaleSeries : ITypedSeries
    {
        /// <summary>	The chart series holding the points. </summary>
        Series Series { get; }

        /// <summary>	True when the values must not widen the axis scale. </summary>
        bool IgnoreForAutoScaling { get; }

        /// <summary>	True when each point has its own X value rather than a category. </summary>
        bool HasUniqueXValues { get; }

        double?[] YValues { get; set; }

        /// <summary>	How the series is drawn beyond its chart type (standard, comparison, waterfall...). </summary>
        SeriesChartTypeEx TypeEx { get; }
    }

    /// <summary>
    /// An auto-scaled series with X values of its own (scatter and bubble charts).
    /// </summary>
    public interface IXYAutoScaleSeries : IAutoScaleSeries
    {
        double?[] XValues { get; set; }
    }
}
