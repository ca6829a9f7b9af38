namespace TalmeVio.Logging
{
    /// <summary>
    /// The kinds of metric an IMetricRecorder publishes.
    /// </summary>
    public enum MetricKind
    {
        Count,
        Gauge,
        Histogram
    }
}
