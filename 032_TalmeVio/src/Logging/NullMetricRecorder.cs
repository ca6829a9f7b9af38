/*
 * A recorder whose Count, Gauge and Histogram calls discard their input; the shared Instance fills
 * an IMetricRecorder slot when nothing should be recorded.
 */
using System.Collections.Concurrent;

namespace TalmeVio.Logging
{
    public sealed class NullMetricRecorder : IMetricRecorder
    {
        public static readonly NullMetricRecorder Instance = new NullMetricRecorder();
        public void Count(string name, double value, (string, string)[] labels) { }
        public void Gauge(string name, double value, (string, string)[] labels) { }
        public void Histogram(string name, double value, (string, string)[] labels) { }
    }
}
