/*
 * Immutable snapshot of progress: total and completed counts for queries and for analyses, set
 * once by the constructor, since nothing else in the class assigns them.
 */
namespace TalmeVio.View.Statistics.Analysis
{
    public class AnalysisProgression
    {
        public AnalysisProgression(int _queriesTotal, int _queriesDone, int _analysesTotal, int _analysesDone)
        {
            QueryTotal = _queriesTotal;
            QueryComplete = _queriesDone;
            AnalyseTotal = _analysesTotal;
            AnalyseComplete = _analysesDone;
        }

        public int QueryTotal { get; private set; }
        public int QueryComplete { get; private set; }
        public int AnalyseTotal { get; private set; }
        public int AnalyseComplete { get; private set; }
    }
}
