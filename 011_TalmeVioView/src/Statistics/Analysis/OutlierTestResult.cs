/*
 * Holds outlier results per measure: the average, low and high thresholds, and two index lists,
 * one for low and one for high.
 */
using System.Collections.Generic;
using System.Diagnostics;
using TalmeVio.Model.Analysis;

namespace TalmeVio.View.Statistics.Analysis
{
    [DebuggerDisplay("Outlier ({Test.DeviationType})- {MeasureResults.Count} measures")]
    public class OutlierTestResult : AnalysisTestResult
    {
        /// <summary>
        /// Typed view of the base Test; reading it throws InvalidCastException if the base holds
        /// another test type.
        /// </summary>
        public new OutlierTest Test
        {
            get { return (OutlierTest)base.Test; }
            set { base.Test = value; }
        }

        public List<OutlierMeasureResult> MeasureResults { get; private set; } = new List<OutlierMeasureResult>();
    }
    [DebuggerDisplay("{Measure} : Low = {LowOutlierIndexes.Count}, High = {HighOutlierIndexes.Count}")]
    public class OutlierMeasureResult
    {
        public string Measure { get; set; }

        public double Average { get; set; }

        public double LowThreshold { get; set; }
        public double HighThreshold { get; set; }

        /// <summary>
        /// Both lists are created empty and can only be added to, not replaced.
        /// </summary>
        public List<int> LowOutlierIndexes { get; private set; } = new List<int>();
        public List<int> HighOutlierIndexes { get; private set; } = new List<int>();
    }
}
