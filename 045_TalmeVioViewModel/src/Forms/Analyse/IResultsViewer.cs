/*
 * Declares a form whose Init receives a connection and an AnalysisResultCollection, with the same
 * signature as the diagnostics form.
 */
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View.Statistics.Analysis;

namespace TalmeVio.ViewModel.Forms.Analyse
{
    public interface IResultsViewer : IForm
    {
        void Init(Connection conn, AnalysisResultCollection result);
    }
}
