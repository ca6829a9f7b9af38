/*
 * Declares a form contract that takes a connection, analysis settings and a string tuple through
 * SetupAnalysis, and exposes an AnalysisResultCollection through Result.
 */
using System.Collections.Generic;
using System.Windows;
using TalmeVio.Data;
using TalmeVio.Model.Analysis;
using TalmeVio.View.Statistics.Analysis;

namespace TalmeVio.ViewModel.Forms.Analyse
{
	public interface IAnalyseProgress : IForm
	{
		void SetupAnalysis(Connection conn, AnalysisSettings settings, IEnumerable<string> tuple);

        AnalysisResultCollection Result { get; }
    }
}
