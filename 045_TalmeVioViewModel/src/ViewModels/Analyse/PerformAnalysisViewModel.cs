/*
 * Holds the progress of an analysis run for binding: query and analysis counters, each with a
 * "complete/total" text, and a cancel command. The command can execute only while AnalysisRunning
 * is true. Changing that flag asks WPF's CommandManager to re-query commands, so the cancel button
 * enables or disables at once. Cancelling calls the Analyser held in _analyser when one is set.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TalmeVio.Data;
using TalmeVio.Model.Analysis;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.Model;
using System.Windows.Input;
using TalmeVio.Repository;
using Newtonsoft.Json;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class PerformAnalysisViewModel : ViewModelBase
    {
        private Analyser _analyser;

        private bool _analysisRuning = false;

        /// <summary>
        /// The counters change only through the private setters, which raise the notifications.
        /// </summary>
        private int _queryTotal = 0;
        private int _queryCompl = 0;
        private int _analyseTotal = 0;
        private int _analyseCompl = 0;


        public PerformAnalysisViewModel(ApplicationContext ctx) : base(ctx)
        {
            CancelAnalysis = new RelayCommand(_ => DoCancelAnalysis(), _ => AnalysisRunning);
        }

        public ICommand CancelAnalysis { get; private set; }

        public AnalysisResultCollection Result { get; private set; }


        public async Task RunAnalysis(Connection conn, AnalysisSettings settings, IEnumerable<string> tuple)
        {
        }

        void _thinger_ProgressChanged(object sender, AnalysisProgression e)
        {
            QueryTotal = e.QueryTotal;
            QueryComplete = e.QueryComplete;
            AnalyseTotal = e.AnalyseTotal;
            AnalyseComplete = e.AnalyseComplete;
        }

        public bool AnalysisRunning
        {
            get
            {
                return _analysisRuning;
            }
            private set
            {
                if (value != AnalysisRunning)
                {
                    _analysisRuning = value;
                    OnPropertyChanged("AnalysisRunning");
                    // Without this, bound command sources keep their old enabled state until WPF
                    // re-queries on its own.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }
        private void DoCancelAnalysis()
        {
            // With no analyser there is nothing to cancel, so the command does nothing.
            if (_analyser != null)
            {
                _analyser.Cancel();
            }
        }

        public int QueryTotal
        {
            get { return _queryTotal; }
            private set
            {
                // Each counter setter also raises the change for its text property, because
                // QueryText and AnalyseText are computed and have no setter.
                if (value != QueryTotal)
                {
                    _queryTotal = value;
                    OnPropertyChanged("QueryTotal");
                    OnPropertyChanged("QueryText");
                }
            }
        }

        public int QueryComplete
        {
            get { return _queryCompl; }
            private set
            {
                if (value != QueryComplete)
                {
                    _queryCompl = value;
                    OnPropertyChanged("QueryComplete");
                    OnPropertyChanged("QueryText");
                }
            }
        }

        public string QueryText
        {
            // For example, 3 queries done out of 10 gives "3/10".
            get { return QueryComplete.ToString() + "/" + QueryTotal.ToString(); }
        }

        public int AnalyseTotal
        {
            get { return _analyseTotal; }
            private set
            {
                if (value != AnalyseTotal)
                {
                    _analyseTotal = value;
                    OnPropertyChanged("AnalyseTotal");
                    OnPropertyChanged("AnalyseText");
                }
            }
        }

        public int AnalyseComplete
        {
            get { return _analyseCompl; }
            private set
            {
                if (value != AnalyseComplete)
                {
                    _analyseCompl = value;
                    OnPropertyChanged("AnalyseComplete");
                    OnPropertyChanged("AnalyseText");
                }
            }
        }

        public string AnalyseText
        {
            get { return AnalyseComplete.ToString() + "/" + AnalyseTotal.ToString(); }
        }

    }
}
