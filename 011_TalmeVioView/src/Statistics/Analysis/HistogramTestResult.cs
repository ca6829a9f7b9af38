/*
 * Holds histogram results: one ChartBuilder calculation result per measure.
 */
using System.Collections.Generic;
using System.Diagnostics;
using TalmeVio.Model.Analysis;

namespace TalmeVio.View.Statistics.Analysis
{
    [DebuggerDisplay("Histogram ({MeasureResults.Count} measures")]
    public class HistogramTestResult : AnalysisTestResult
    {
        /// <summary>
        /// Typed view of the base Test; reading it throws InvalidCastException if the base holds
        /// another test type.
        /// </summary>
        public new HistogramTest Test
        {
            get { return (HistogramTest)base.Test; }
            set { base.Test = value; }
        }

        public List<HistogramMeasureResult> MeasureResults { get; private set; } = new List<HistogramMeasureResult>();
    }
    [DebuggerDisplay("{Measure} : {Results.BinCountsText}")]
    public class HistogramMeasureResult
    {
        public string Measure { get; set; }
        public ChartBuilder.HistogramCalculationResults Results { get; set; }
    }
}
