/*
 * Holds summary statistics per measure: minimum, quartiles, median, mean, maximum and a count of
 * NA values.
 */
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Model.Analysis;

namespace TalmeVio.View.Statistics.Analysis
{
    public class SummaryTestResult : RTestResult
    {
        /// <summary>
        /// Typed view of the base Test; reading it throws InvalidCastException if the base holds
        /// another test type.
        /// </summary>
        public new SummaryTest Test
        {
            get { return (SummaryTest)base.Test; }
            set { base.Test = value; }
        }

        public List<SummaryMeasureResult> MeasureResults { get; private set; } = new List<SummaryMeasureResult>();
    }

    public class SummaryMeasureResult
    {
        public string Measure { get; set; }
        public double Minimum { get; set; }
        public double Quartile1 { get; set; }
        public double Median { get; set; }
        public double Mean { get; set; }
        public double Quartile3 { get; set; }
        public double Maximum { get; set; }
        public int NACount { get; set; }
    }
}
