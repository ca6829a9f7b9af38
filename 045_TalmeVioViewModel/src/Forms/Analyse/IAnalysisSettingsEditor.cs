/*
 * Declares a form whose Init takes a connection, the AnalysisSettings it works on and a string
 * tuple.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Model.Analysis;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms.Analyse
{
    public interface IAnalysisSettingsEditor : IForm
    {
        void Init(Connection conn, AnalysisSettings settings, IEnumerable<string> tuple);
    }
}
