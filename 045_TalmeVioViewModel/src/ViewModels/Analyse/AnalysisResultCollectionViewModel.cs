/*
 * Builds the view model for a finished analysis run: one child view model per attribute result,
 * plus a list of result views picked from the flattened attribute/test pairs. Each kind of test
 * result is filtered by a matching DisplayTestResults overload that drops results with nothing to
 * show. The views are ordered as correlations, outliers, the summary overview, then at most one
 * chart each for correlation, histogram and forecast. A command opens the diagnostics dialog with
 * the same connection and results.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows.Input;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Forms.Analyse;

namespace TalmeVio.ViewModel.ViewModels.Analyse {

  public class AnalysisResultCollectionViewModel : ViewModelBase {
    
    public AnalysisResultCollectionViewModel(ApplicationContext ctx, Connection conn, AnalysisResultCollection results)
      : base(ctx) {
      this._conn = conn;
      this._results = results;

      this.ShowDiagnostics = new RelayCommand(this.DoShowDiagnostics);

      this.AttributeResults = _results.AttributeResults.Select(attrResult => new AttributeAnalysisResultCollectionViewModel(this.Context, this._results, attrResult)).ToList();

      var views = new List<ViewModelBase>();

      // Flattens every attribute's test results into attribute/test pairs, so each pair keeps the
      // attribute its test came from; the filters below are deferred queries over this sequence
      // and re-run on each enumeration.
      var summaries = from attrResult in _results.AttributeResults
                      from testResult in attrResult.TestResults
                      select new { attrResult, testResult };

      // The cast picks the DisplayTestResults overload for this kind, and the is check before &&
      // guarantees the cast cannot fail.
      var correlations = from t in summaries
                         where t.testResult is CorrelationTestResult && this.DisplayTestResults((CorrelationTestResult)t.testResult)
                         select t;
      var outliers = from t in summaries
                     where t.testResult is OutlierTestResult && this.DisplayTestResults((OutlierTestResult)t.testResult)
                     select t;
      var histograms = from t in summaries
                       where t.testResult is HistogramTestResult && this.DisplayTestResults((HistogramTestResult)t.testResult)
                       select t;

      var forecast = from t in summaries
                     where t.testResult is ForecastTestResult && this.DisplayTestResults((ForecastTestResult)t.testResult)
                     select t;

      var summary = from t in summaries
                    where t.testResult is SummaryTestResult && this.DisplayTestResults((SummaryTestResult)t.testResult)
                    select t;


      // At most five correlation views and five outlier views are added, in attribute then test
      // order; for example, eight showable correlations give views for the first five only.
      views.AddRange(correlations.Select(res => new CorrelationResultViewModel(Context, _results, res.attrResult, (CorrelationTestResult)res.testResult)).Take(5));
      views.AddRange(outliers.Select(res => new OutlierResultViewModel(Context, _results, res.attrResult, (OutlierTestResult)res.testResult)).Take(5));
      // The summary overview is always added, even when there are no summary results, because its
      // filter is always true and it receives the possibly empty sequence.
      views.Add(new SummaryResultsOverviewViewModel(ctx, conn, summary.Select(s => new System.Tuple<AttributeAnalysisResultCollection, SummaryTestResult>(s.attrResult, (SummaryTestResult)s.testResult))));

      // Picks one correlation pair for the detailed chart, keyed on the count of the attribute's
      // data values; null means there were no showable correlations, and then no chart is added.
      var largestCorrelation = correlations.ItemWithMaxOrDefault(x => x.attrResult.Data.Values.Count);
      if (largestCorrelation != null) {
        AttributeCorrelationViewModel corr = new AttributeCorrelationViewModel(ctx, results, largestCorrelation.attrResult, (CorrelationTestResult)largestCorrelation.testResult);
        views.Add(corr);
      }

      var largestHist = histograms.ItemWithMaxOrDefault(x => x.attrResult.Data.Values.Count);
      if (largestHist != null) {
        AttributeHistogramViewModel histToAdd = new AttributeHistogramViewModel(ctx, results, largestHist.attrResult, (HistogramTestResult)largestHist.testResult);
        views.Add(histToAdd);
      }

      var largestForecast = forecast.ItemWithMaxOrDefault(x => x.attrResult.Data.Values.Count);
      if (largestForecast != null) {
        AttributeForecastViewModel forecasToAdd = new AttributeForecastViewModel(ctx, results, largestForecast.attrResult, (ForecastTestResult)largestForecast.testResult);
        views.Add(forecasToAdd);
      }

      this.ResultViews = views;
    }
    public ICommand ShowDiagnostics { get; private set; }

    private void DoShowDiagnostics(object o) {
      FormExtensions.ShowDialog<IAnalysisDiagnostics>(f => {
        f.Init(_conn, _results);
      });
    }

    private bool DisplayTestResults(CorrelationTestResult res) {
      // A correlation is shown only if at least one combination yielded a number; all-NaN or empty
      // combinations hide it.
      return res.CombinationResults.Any(comb => !double.IsNaN(comb.Value));
    }

    private bool DisplayTestResults(OutlierTestResult res) {
      // Shown when any measure found a low or a high outlier.
      return res.MeasureResults.Any(m => m.LowOutlierIndexes.Count > 0 || m.HighOutlierIndexes.Count > 0);
    }

    private bool DisplayTestResults(SummaryTestResult res) {
      return true;
    }

    private bool DisplayTestResults(HistogramTestResult res) {
      return true;
    }

    private bool DisplayTestResults(ForecastTestResult res) {
      // Forecasts with no series in any measure are hidden.
      return res.MeasureResults.Any(mr => mr.Series.Count > 0);
    }

    public long TotalMillisecondsTaken { get { return this._results.TotalMillisecondsTaken; } }

    public AttributeAnalysisResultCollectionViewModel SelectedAttributeResult {

      get { return _selectedAttributeResult; }
      set {
        // Reference comparison: a change notification is raised only when a different instance is
        // assigned, as in the two setters below.
        if (value != this.SelectedAttributeResult) {
          this._selectedAttributeResult = value;
          OnPropertyChanged("SelectedAttributeResult");
        }
      }
    }

    public List<AttributeAnalysisResultCollectionViewModel> AttributeResults {
      get { return _attributeResults; }
      set {
        if (value != this.AttributeResults) {
          this._attributeResults = value;
          OnPropertyChanged("AttributeResults");
        }
      }
    }

    public List<ViewModelBase> ResultViews {
      get { return _resultViews; }
      set {
        if (value != this.ResultViews) {
          this._resultViews = value;
          OnPropertyChanged("ResultViews");
        }
      }
    }

    private Connection _conn;
    private AnalysisResultCollection _results;

    private AttributeAnalysisResultCollectionViewModel _selectedAttributeResult;
    private List<AttributeAnalysisResultCollectionViewModel> _attributeResults;
    private List<ViewModelBase> _resultViews;

  }

}
