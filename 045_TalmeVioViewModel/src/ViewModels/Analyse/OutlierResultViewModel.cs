/*
 * Shows an outlier test result. Result casts the base class's stored result to OutlierTestResult,
 * which the constructor's typed parameter keeps valid.
 */
using TalmeVio.View.Statistics.Analysis;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class OutlierResultViewModel : AnalysisResultViewModelBase
    {
        internal OutlierResultViewModel(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults, OutlierTestResult result)
            : base(ctx, results, attrresults, result)
        {
            
        }


        public OutlierTestResult Result { get { return (OutlierTestResult)_result; } }

    }
}
