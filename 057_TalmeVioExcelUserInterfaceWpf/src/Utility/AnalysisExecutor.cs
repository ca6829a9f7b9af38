using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Analysis;
using TalmeVio.ViewModel.Forms.Analyse;

namespace TalmeVio.Excel.UserInterface.Wpf.Utility
{
    /// <summary>
    /// Analyses one data point (the members of its tuple) on a connection of the workbook: with the default tests, with
    /// settings the user edits first, or with settings saved in the workbook; the progress window runs the analysis and
    /// the results viewer shows what it found.
    /// </summary>
    public class AnalysisExecutor
    {
        private readonly Workbook _book;
        private readonly Connection _conn;
        private readonly List<string> _tuple;

        public AnalysisExecutor(Workbook book, Connection conn, IEnumerable<string> tuple)
        {
            _book = book;
            _conn = conn;
            _tuple = tuple.ToList();
        }

        /// <summary>
        /// Analyses with the default tests.
        /// </summary>
        public void GetAnalysisAuto()
        {
            Run(new AnalysisController(_book).GetDefaultSettings());
        }

        /// <summary>
        /// Lets the user edit the default settings first; nothing runs when the editor is cancelled.
        /// </summary>
        public void GetAnalysisCustom()
        {
            AnalysisSettings settings = new AnalysisController(_book).GetDefaultSettings();
            var editor = ServiceProvider.Current.GetInstance<IAnalysisSettingsEditor>();
            editor.Init(_conn, settings, _tuple);
            if (editor.ShowDialog() == true)
            {
                Run(settings);
            }
        }

        /// <summary>
        /// Analyses with the settings of that id saved in the workbook.
        /// </summary>
        public void GetAnalysis(Guid settingsId)
        {
            Run(_book.AnalysisSettingsCollection.First(s => s.Guid == settingsId));
        }

        private void Run(AnalysisSettings settings)
        {
            var progress = ServiceProvider.Current.GetInstance<IAnalyseProgress>();
            progress.SetupAnalysis(_conn, settings, _tuple);
            // The progress window closes itself with true once the analysis has finished; cancelled, it shows nothing.
            if (progress.ShowDialog() != true)
            {
                return;
            }

            var viewer = ServiceProvider.Current.GetInstance<IResultsViewer>();
            viewer.Init(_conn, progress.Result);
            viewer.ShowDialog();
        }
    }
}
