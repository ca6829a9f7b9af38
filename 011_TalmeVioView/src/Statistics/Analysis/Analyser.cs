using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;
using TalmeVio.Data;
using TalmeVio.Model.Analysis;

namespace TalmeVio.View.Statistics.Analysis
{
    /// <summary>
    /// Runs the statistical tests of an analysis over the data of a connection.
    /// </summary>
    public class Analyser
    {
        private const string MeasuresPrefix = "[Measures].";

        private readonly DataEngine _engine;
        private readonly Connection _conn;
        private readonly AnalysisSettings _settings;

        /// <summary>
        /// An analyser with no connection, for tests run over values the caller holds.
        /// </summary>
        public Analyser()
        {
        }

        public Analyser(DataEngine engine, Connection conn, AnalysisSettings settings)
        {
            _engine = engine;
            _conn = conn;
            _settings = settings;
        }

        public bool IsCancelled { get; private set; }

        public void Cancel()
        {
            IsCancelled = true;
        }

        /// <summary>
        /// The measures are the tuple's members of the measures dimension; the dimensions are those related
        /// to the measure groups of these measures (all dimensions when the tuple names no measure).
        /// </summary>
        public void GetAutoDimensionsAndMeasures(IEnumerable<string> tuple, out List<string> dimensions, out List<string> measures)
        {
            measures = (tuple ?? Enumerable.Empty<string>()).Where(un => un.StartsWith(MeasuresPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
            var measureNames = measures;

            var groups = _engine.GetMeasures(_conn)
                .Where(m => measureNames.Contains(Get(m, "MEASURE_UNIQUE_NAME")))
                .Select(m => Get(m, "MEASUREGROUP_NAME"))
                .Where(g => !string.IsNullOrEmpty(g))
                .Distinct()
                .ToList();

            var dims = groups.Count == 0
                ? _engine.GetDimensions(_conn)
                : groups.SelectMany(g => _engine.GetDimensions(_conn, g));

            dimensions = dims.Select(d => Get(d, "DIMENSION_UNIQUE_NAME"))
                .Where(un => !string.IsNullOrEmpty(un) && !un.Equals("[Measures]", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Thresholds lie Threshold deviations either side of the average; nulls are skipped but keep their
        /// index. Returns null when fewer than MinimumRowsRequired values are not null.
        /// </summary>
        public OutlierMeasureResult RunTest(IEnumerable<double?> values, OutlierTest test)
        {
            var indexed = values.Select((v, i) => new { v, i }).Where(x => x.v.HasValue).Select(x => new { v = x.v.Value, x.i }).ToList();
            if (indexed.Count == 0 || indexed.Count < test.MinimumRowsRequired)
                return null;

            var data = indexed.Select(x => x.v).ToArray();
            double average = test.AverageType == AverageTypes.Median ? data.Median() : data.Mean();

            double deviation;
            switch (test.DeviationType)
            {
                case DeviationTypes.MedianAbsoluteDeviation:
                    double median = data.Median();
                    deviation = data.Select(v => Math.Abs(v - median)).Median();
                    break;
                case DeviationTypes.Symmetrical:
                    deviation = data.InterquartileRange() / 2;
                    break;
                default:
                    deviation = data.Length > 1 ? data.StandardDeviation() : 0;
                    break;
            }

            var result = new OutlierMeasureResult
            {
                Average = average,
                LowThreshold = average - test.Threshold * deviation,
                HighThreshold = average + test.Threshold * deviation
            };

            foreach (var x in indexed)
            {
                if (test.FlagLowItems && x.v < result.LowThreshold)
                    result.LowOutlierIndexes.Add(x.i);
                if (test.FlagHighItems && x.v > result.HighThreshold)
                    result.HighOutlierIndexes.Add(x.i);
            }

            return result;
        }

        private static string Get(Dictionary<string, string> row, string key)
        {
            return row != null && row.TryGetValue(key, out var value) ? value : null;
        }
    }
}
