/*
 * Holds the output of an analysis run as a tree. There is one collection per run, one
 * AttributeAnalysisResultCollection per attribute inside it, and one AnalysisTestResult per test
 * inside that, with a subclass for each test kind. Elapsed times are kept in milliseconds at every
 * level.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model.Analysis;

namespace TalmeVio.View.Statistics.Analysis
{
    public class AnalysisResultCollection
    {
        public Connection Connection { get; internal set; }
        public AnalysisSettings Settings { get; internal set; }
        public List<AttributeAnalysisResultCollection> AttributeResults { get; private set; } = new List<AttributeAnalysisResultCollection>();
        public long TotalMillisecondsTaken { get; internal set; }
    }

    [DebuggerDisplay("{Attribute} - {TestResults.Count} tests")]
    public class AttributeAnalysisResultCollection
    {
        public string Attribute { get; set; }
        public List<AnalysisTestResult> TestResults { get; set; } = new List<AnalysisTestResult>();
        /// <summary>
        /// Holds a failure of the attribute as a whole, whereas AnalysisTestExceptionResult carries
        /// the failure of a single test.
        /// </summary>
        public Exception Exception { get; set; }
        public long QueryMillisecondsTaken { get; internal set; }
        public long TestsMillisecondsTaken { get; internal set; }
        public long RScriptMillisecondsTaken { get; internal set; }
        public long TotalMillisecondsTaken { get; internal set; }
        public AttributeData Data { get; internal set; }
    }

    public abstract class AnalysisTestResult
    {
        public AnalysisTest Test { get; set; }
        public long TotalMillisecondsTaken { get; internal set; }
    }

    public class AnalysisTestExceptionResult : AnalysisTestResult
    {
        public Exception Exception { get; set; }
    }
}
