/*
 * Holds a correlation test's outcome as one value per pair of measures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TalmeVio.Data.Access;
using TalmeVio.Model.Analysis;

namespace TalmeVio.View.Statistics.Analysis
{
    [DebuggerDisplay("Correlation ({Test.Type}) - {CombinationResults.Count} combinations")]
    public class CorrelationTestResult : AnalysisTestResult
    {
        /// <summary>
        /// Typed view of the base Test. Setting it stores into the base, and reading it throws
        /// InvalidCastException if the base holds another test type.
        /// </summary>
        public new CorrelationTest Test
        {
            get { return (CorrelationTest)base.Test; }
            set { base.Test = value; }
        }

        public List<CorrelationCombinationResult> CombinationResults { get; private set; } = new List<CorrelationCombinationResult>();
    }

    [DebuggerDisplay("{Measure1} : {Measure2} = {Value}")]
    public class CorrelationCombinationResult
    {
        public string Measure1 { get; set; }
        public string Measure2 { get; set; }
        public double Value { get; set; }
        /// <summary>
        /// Magnitude computed on each read, e.g. -0.8 gives 0.8.
        /// </summary>
        public double AbsValue { get { return Math.Abs(Value); } }
    }
}
