/*
 * Shows a histogram test result with its histogram type and tracks which of its per-measure
 * results is selected.
 */
using TalmeVio.View.Statistics.Analysis;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class HistogramResultViewModel : AnalysisResultViewModelBase
    {
        private HistogramMeasureResult _selectedResult;

        internal HistogramResultViewModel(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults, HistogramTestResult result)
            : base(ctx, results, attrresults, result)
        {

        }


        public HistogramTestResult Result { get { return (HistogramTestResult)_result; } }

        public HistogramMeasureResult SelectedResult
        {
            get { return _selectedResult; }
            set
            {
                // The change notification is raised only when a different measure result is
                // selected.
                if (value != SelectedResult)
                {
                    _selectedResult = value;
                    OnPropertyChanged("SelectedResult");
                }
            }
        }


    }
}
