/*
 * Forecast-specific result view model. Result exposes the wrapped result as a ForecastTestResult,
 * and SelectedResult holds the forecast of the one measure currently shown, which
 * AttributeForecastViewModel sets.
 */
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class ForecastResultViewModel : AnalysisResultViewModelBase
    {
        internal ForecastResultViewModel(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults, ForecastTestResult result)
            : base(ctx, results, attrresults, result)
        {
        }

        // Exposed Properties

        public new ForecastTestResult Result
        {
            // The constructor accepts only a ForecastTestResult, so this cast matches the object
            // passed in.
            get { return (ForecastTestResult)_result; }
        }

        // Properties

        private ForecastMeasureResult _selectedResult;
        public ForecastMeasureResult SelectedResult
        {
            get { return _selectedResult; }
            set
            {
                if (value != SelectedResult)
                {
                    _selectedResult = value;
                    OnPropertyChanged(nameof(SelectedResult));
                }
            }
        }
    }
}
