/*
 * Shows an analysis test result through the base AnalysisTestResult type, so Result returns the
 * stored result without a cast for any kind of test.
 */
using TalmeVio.View.Statistics.Analysis;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class TestExceptionResultViewModel : AnalysisResultViewModelBase
    {
        internal TestExceptionResultViewModel(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults, AnalysisTestResult result)
            : base(ctx, results, attrresults, result)
        {

        }


        public AnalysisTestResult Result { get { return _result; } }

    }
}
