/*
 * Times an operation through a disposable handle. Measure starts a stopwatch and returns a
 * Measurement, whose Dispose records the elapsed seconds as a histogram, a count of 1, and any
 * extra counts, all under the same labels. The logger must also implement Logging.IMetricRecorder,
 * because Dispose casts to it.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace TalmeVio {
	public static class MetricMeasurement {
		/// <summary>
		/// Measures duration of an operation and it will publish following metrics:
		/// {name}_duration_seconds and {name}_total.
		/// </summary>
		public static IDisposable Measure(this ITalmeVioLogger logger, string name, params (string, string)[] labels) {
			return Measure(logger, name, extraValues: null, labels);
		}
		/// <param name="extraValues">Additional values or increment to publish alongside count metric</param>
		public static IDisposable Measure(this ITalmeVioLogger logger, string name, (string, double)[] extraValues, params (string name, string value)[] labels) {
			// A null logger gives a null handle, and a using statement skips disposing a null
			// handle.
			if (logger == null) return null;
			return new Measurement(logger, name, extraValues, Copy(labels), Stopwatch.StartNew());
		}

		/// <summary>
		/// Copies the labels so that later changes to the caller's params array don't alter the
		/// recorded labels. Null or empty input gives a shared empty array.
		/// </summary>
		private static (string, string)[] Copy((string, string)[] labels) {
			if (labels == null || labels.Length == 0) return Array.Empty<(string, string)>();
			var result = new (string, string)[labels.Length];
			Array.Copy(labels, result, labels.Length);
			return result;
		}

		private sealed class Measurement : IDisposable {
			private readonly ITalmeVioLogger _logger;
			private readonly string _name;
			private readonly (string name, double increment)[] _extraValues;
			private readonly (string name, string value)[] _labels;
			private readonly Stopwatch _watch;
			private int _disposed;

			public Measurement(ITalmeVioLogger logger, string name, (string, double)[] extraValues, (string, string)[] labels, Stopwatch watch) {
				_logger = logger;
				_name = name;
				_extraValues = extraValues;
				_labels = labels;
				_watch = watch;
			}

			public void Dispose() {
				// Interlocked.Exchange lets only the first Dispose publish, even across threads,
				// and later calls return early.
				if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
				((Logging.IMetricRecorder)_logger).Histogram($"{_name}_duration_seconds", _watch.Elapsed.TotalSeconds, _labels);
				((Logging.IMetricRecorder)_logger).Count($"{_name}_total", 1, _labels);

				if (_extraValues != null) {
					foreach ((string metric, double increment) in _extraValues) {
						((Logging.IMetricRecorder)_logger).Count(metric, increment, _labels);
					}
				}
			}
		}
	}
}
