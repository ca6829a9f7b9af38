namespace TalmeVio.Logging
{
    /// <summary>
    /// Publishes metrics (counters, gauges and histograms) with labels.
    /// </summary>
    public interface IMetricRecorder
    {
        void Count(string name, double value, params (string, string)[] labels);
        void Gauge(string name, double value, params (string, string)[] labels);
        void Histogram(string name, double value, params (string, string)[] labels);
    }
}
