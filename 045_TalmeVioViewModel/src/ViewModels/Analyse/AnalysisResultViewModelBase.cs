/*
 * Wraps one analysis test result for display, together with the overall result collection and the
 * per-attribute results it belongs to. Create picks the concrete view model from the result's
 * runtime type. The properties read through to those three objects on every access instead of
 * caching values. ShowException is enabled only for exception results.
 */
using System;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class AnalysisResultViewModelBase : ViewModelBase
    {
        protected AnalysisResultCollection _results;
        protected AttributeAnalysisResultCollection _attrresults;
        protected AnalysisTestResult _result;

        internal AnalysisResultViewModelBase(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults, AnalysisTestResult result)
            : base(ctx)
        {
            _results = results;
            _attrresults = attrresults;
            _result = result;

            // The can-execute check protects the cast in DoShowException: the command runs only
            // while _result is an AnalysisTestExceptionResult.
            ShowException = new RelayCommand(DoShowException, _ => _result is AnalysisTestExceptionResult); 
        }

        // Commands

        public ICommand ShowException { get; private set; }
        private void DoShowException(object obj)
        {
            ((AnalysisTestExceptionResult)_result).Exception.MessageBox();
        }

        // Exposed Properties

        public Connection Connection
        {
            get { return _results.Connection; }
        }

        public AttributeData Data
        {
            get { return _attrresults.Data; }
        }

        public string Attribute
        {
            get { return _attrresults.Attribute; }
        }

        public string AttributeCaption
        {
            // Reads the caption of the data's key column through Data, which is not the same as
            // the Attribute string.
            get { return this.Data.KeyColumn.Caption; }
        }

        public long TotalMillisecondsTaken
        {
            get { return _result.TotalMillisecondsTaken; }
        }

        // Properties

        public string Description
        {
            // Gives the namespace-qualified name of the concrete result class, so it changes with
            // the kind of test.
            get { return _result.GetType().FullName; }
        }

        /// <summary>
        /// Tests the runtime type in this order and returns the first match. A result matching none
        /// of the six types throws NotImplementedException, which also aborts any caller building a
        /// list of these. Exception results are passed on uncast.
        /// </summary>
        public static AnalysisResultViewModelBase Create(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults, AnalysisTestResult result)
        {
            if (result is CorrelationTestResult)                return new CorrelationResultViewModel(ctx, results, attrresults, (CorrelationTestResult)result);
            if (result is OutlierTestResult)                    return new OutlierResultViewModel(ctx, results, attrresults, (OutlierTestResult)result);
            if (result is SummaryTestResult)                    return new SummaryResultViewModel(ctx, results, attrresults, (SummaryTestResult)result);
            if (result is HistogramTestResult)                  return new HistogramResultViewModel(ctx, results, attrresults, (HistogramTestResult)result);
            if (result is ForecastTestResult)                   return new ForecastResultViewModel(ctx, results, attrresults, (ForecastTestResult)result);
            if (result is AnalysisTestExceptionResult)          return new TestExceptionResultViewModel(ctx, results, attrresults, result);

            throw new NotImplementedException();
        }
    }
}
