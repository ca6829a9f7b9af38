/*
 * Correlation-specific result view model. Result exposes the wrapped result as a
 * CorrelationTestResult, and SelectedCombinationResult holds the measure pair currently shown,
 * which AttributeCorrelationViewModel sets.
 */
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class CorrelationResultViewModel : AnalysisResultViewModelBase
    {
        internal CorrelationResultViewModel(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults, CorrelationTestResult result)
            : base(ctx, results, attrresults, result)
        {
        }

        // Exposed Properties

        public new CorrelationTestResult Result
        {
            get { return (CorrelationTestResult)_result; }
        }

        // Properties

        private CorrelationCombinationResult _selectedCombinationResult;
        public CorrelationCombinationResult SelectedCombinationResult
        {
            get { return _selectedCombinationResult; }
            set
            {
                // Compared by reference, so a newly built combination with the same measures would
                // still notify; AttributeCorrelationViewModel compares measure names first to
                // avoid that.
                if (value != SelectedCombinationResult)
                {
                    _selectedCombinationResult = value;
                    OnPropertyChanged(nameof(SelectedCombinationResult));
                }
            }
        }
    }
}
