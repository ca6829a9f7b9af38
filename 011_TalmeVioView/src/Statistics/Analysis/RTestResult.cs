/*
 * Gives each result its own Guid, created when the instance is constructed.
 */
using System;
using TalmeVio.Data.Access;
using TalmeVio.Model.Analysis;

namespace TalmeVio.View.Statistics.Analysis
{
    public class RTestResult : AnalysisTestResult
    {
        internal Guid Guid { get; private set; } = Guid.NewGuid();
    }
}
