/*
 * Shows a summary test result. Result casts the stored base result back to SummaryTestResult,
 * which the typed constructor parameter guarantees.
 */
using TalmeVio.View.Statistics.Analysis;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class SummaryResultViewModel : AnalysisResultViewModelBase
    {
        internal SummaryResultViewModel(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults, SummaryTestResult result)
            : base(ctx, results, attrresults, result)
        {
            
        }


        public SummaryTestResult Result { get { return (SummaryTestResult)_result; } }
    }
}
