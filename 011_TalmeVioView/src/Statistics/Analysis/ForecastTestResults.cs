/*
 * Holds forecast output per measure as a list of series. Each series is tagged as low, forecast or
 * high, and carries a confidence and nullable values.
 */
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Model.Analysis;

namespace TalmeVio.View.Statistics.Analysis
{
    public class ForecastTestResult : RTestResult
    {
        /// <summary>
        /// Typed view of the base Test; reading it throws InvalidCastException if the base holds
        /// another test type.
        /// </summary>
        public new ForecastTest Test
        {
            get { return (ForecastTest)base.Test; }
            set { base.Test = value; }
        }

        public List<ForecastMeasureResult> MeasureResults { get; private set; } = new List<ForecastMeasureResult>();
    }
    public class ForecastMeasureResult
    {
        public string Measure { get; set; }

        /// <summary>
        /// Created empty and can only be added to, not replaced.
        /// </summary>
        public List<ForecastSeries> Series { get; private set; } = new List<ForecastSeries>();

        public class ForecastSeries
        {
            public ForecastSeries.Types Type { get; internal set; }
            public int Confidence { get; internal set; }
            public double?[] Values { get; internal set; }

            public enum Types
            {
                Low = -1,
                Forecast = 0,
                High = 1
            }
        }
    }
}
