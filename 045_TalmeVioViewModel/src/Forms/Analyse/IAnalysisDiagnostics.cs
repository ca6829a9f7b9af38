/*
 * Declares a form whose Init receives a connection and an existing AnalysisResultCollection, and
 * returns nothing.
 */
using TalmeVio.Data;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.View.Statistics.Analysis;

namespace TalmeVio.ViewModel.Forms.Analyse
{
    public interface IAnalysisDiagnostics : IForm
    {
        void Init(Connection conn, AnalysisResultCollection result);
    }
}
