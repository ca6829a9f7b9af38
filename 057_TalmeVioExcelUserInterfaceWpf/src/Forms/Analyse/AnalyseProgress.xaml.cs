using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ViewModels.Analyse;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel.Forms.Analyse;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.Analyse
{
    /// <summary>
    /// Interaction logic for AnalyseProgress.xaml
    /// </summary>
    public partial class AnalyseProgress : Window, IAnalyseProgress
    {
        /// <summary>
        /// OnContentRendered can fire more than once, and this flag makes sure the analysis is
        /// started only once.
        /// </summary>
        bool _shown = false;

        Connection _conn;
        AnalysisSettings _settings;
        IEnumerable<string> _tuple;


        public AnalyseProgress(ApplicationContext ctx)
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, new PerformAnalysisViewModel(ctx));
        }

        public PerformAnalysisViewModel ViewModel => this.DataContext as PerformAnalysisViewModel;

        /// <summary>
        /// async void, so an exception from RunAnalysis is not returned to any caller and goes to
        /// the dispatcher instead.
        /// </summary>
        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            if (!_shown)
            {
                _shown = true;
                // SetupAnalysis must be called before the window is shown, or the fields passed
                // here are still null.
                await RunAnalysis(_conn, _settings, _tuple);
            }
        }

        public void SetupAnalysis(Connection conn, AnalysisSettings settings, IEnumerable<string> tuple)
        {
            _conn = conn;
            _settings = settings;
            _tuple = tuple;
        }

        private async System.Threading.Tasks.Task RunAnalysis(Connection conn, AnalysisSettings settings, IEnumerable<string> tuple)
        {
            await this.ViewModel.RunAnalysis(conn, settings, tuple);

            // Closing with DialogResult true lets ShowDialog return true, and Result can then be
            // read. The Invoke makes sure this runs on the UI thread.
            this.Dispatcher.Invoke(() =>
            {
                this.DialogResult = true;
                this.Close();
            });
        }

        /// <summary>
        /// Retrieve the analysis result.
        /// </summary>
        public AnalysisResultCollection Result
        {
            get
            {
                return this.ViewModel.Result;
            }
        }
    }
}
