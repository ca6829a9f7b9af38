/*
 * Sends counters, gauges and histogram observations to Application Insights through one shared
 * Track helper. Each public method replaces null labels with an empty array, registers the call
 * with the catalog, then tracks the raw value. Histogram also sends 1.0 to a name_bucket series
 * for every bound the value does not exceed, tagging each with an extra le label.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Metrics;

namespace TalmeVio.Logging {

    /// <summary>
    /// Application Insights backed recorder. Builds child metrics via
    /// <c>TelemetryClient.GetMetric(MetricIdentifier)</c>, which caches per (name,
    /// dimension-keys) and shares state across callers.
    /// <para/>
    /// Histograms are emulated by tracking the raw observation plus one synthetic metric per
    /// bucket upper bound whose value is 1.0 for the observations that fall into it. 
    /// </summary>
    public sealed class AppInsightsMetricRecorder : IMetricRecorder {

        private readonly TelemetryClient _client;
        private readonly MetricCatalog _catalog = new MetricCatalog();

        public AppInsightsMetricRecorder(TelemetryClient client) {
            _client = client;
        }

        public void Count(string name, double value, (string, string)[] labels) {
            // Null labels become an empty array so Accept and Track can read Length without a null
            // check.
            labels = labels ?? new (string, string)[0];
            _catalog.Accept(MetricKind.Count, name, labels, 4);
            Track(name, value, labels);
        }

        public void Gauge(string name, double value, (string, string)[] labels) {
            labels = labels ?? new (string, string)[0];
            _catalog.Accept(MetricKind.Gauge, name, labels, 4);
            Track(name, value, labels);
        }

        public void Histogram(string name, double value, (string, string)[] labels) {
            labels = labels ?? new (string, string)[0];
            // Histogram passes 3 where Count and Gauge pass 4, and its bucket series carries one
            // more label than the caller supplied.
            _catalog.Accept(MetricKind.Histogram, name, labels, 3);

            Track(name, value, labels);

            // Synthetic per-bucket counters keyed off "le".
            var bucketLabels = new (string, string)[labels.Length + 1];
            // The caller's labels are copied once, and the last slot is overwritten for each
            // bucket; this works because Track has read the array before the next overwrite.
            for (int labelIdx = 0; labelIdx < labels.Length; labelIdx++) {
                bucketLabels[labelIdx] = labels[labelIdx];
            }
            for (int i = 0; i < Buckets.Length; i++) {
                // Buckets are cumulative. For example, 0.3 fails the 0.25 bound but passes 0.5
                // through +Inf, so eight bucket series each get 1.0. A NaN value passes no bound.
                if (value <= Buckets[i].Le) {
                    bucketLabels[labels.Length] = ("le", Buckets[i].LabelText);
                    Track(name + "_bucket", 1.0, bucketLabels);
                }
            }
        }

        /// <summary>
        /// The final +Inf bound lets every finite observation reach at least one bucket, and
        /// LabelText becomes the le label value.
        /// </summary>
        private static readonly (double Le, string LabelText)[] Buckets = new[] {
            (0.005, "0.005"),
            (0.010, "0.01"),
            (0.025, "0.025"),
            (0.050, "0.05"),
            (0.075, "0.075"),
            (0.100, "0.1"),
            (0.250, "0.25"),
            (0.500, "0.5"),
            (0.750, "0.75"),
            (1.000, "1"),
            (2.5,   "2.5"),
            (5.0,   "5"),
            (7.5,   "7.5"),
            (10.0,  "10"),
            (double.PositiveInfinity, "+Inf"),
        };

        private void Track(string name, double value, (string Key, string Value)[] labels) {

            var keys = new System.Collections.Generic.List<string>(labels.Length);
            var values = new string[labels.Length];
            for (int i = 0; i < labels.Length; i++) {
                keys.Add(labels[i].Key);
                values[i] = labels[i].Value;
            }

            var id = new MetricIdentifier(MetricIdentifier.DefaultMetricNamespace, name, keys);
            var metric = _client.GetMetric(id);
            // The number of label values chooses the TrackValue overload, which takes dimension
            // values as separate arguments in key order.
            switch (values.Length) {
                case 0: metric.TrackValue(value); break;
                case 1: metric.TrackValue(value, values[0]); break;
                case 2: metric.TrackValue(value, values[0], values[1]); break;
                case 3: metric.TrackValue(value, values[0], values[1], values[2]); break;
                default: metric.TrackValue(value, values[0], values[1], values[2], values[3]); break;
            }
        }
    }
}
