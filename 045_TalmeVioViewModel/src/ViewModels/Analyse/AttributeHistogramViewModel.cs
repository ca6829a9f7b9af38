/*
 * Lets the user pick one measure of an attribute's data and shows its histogram through
 * HistogramResult.SelectedResult. The constructor builds the measure list sorted by caption and
 * starts on the first measure result, without setting a Y selection. After that, each change of
 * SelectedYAxisMeasure looks up that measure's histogram by name.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class AttributeHistogramViewModel : ViewModelBase
    {
        protected AnalysisResultCollection _results;
        protected AttributeAnalysisResultCollection _attrresults;
        protected HistogramTestResult _result;

        public AttributeHistogramViewModel(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults, HistogramTestResult result)
            : base(ctx)
        {
            _results = results;
            _attrresults = attrresults;
            _result = result;

            PopulateYAxisMeasures();

            this.HistogramResult = new HistogramResultViewModel(this.Context, _results, _attrresults, result);
            var factual = this.HistogramResult.Result.MeasureResults.FirstOrDefault();
            // FirstOrDefault leaves the selection null when the histogram result holds no measure
            // results.
            this.HistogramResult.SelectedResult = factual;
        }

        private void PopulateYAxisMeasures()
        {
            YAxisMeasures = _attrresults.Data.ValueColumns.OrderBy(m => m.Caption).Select(m => new ListItemViewModelBase(this.Context, m.FieldName, m.Caption)).ToList();
        }

        private void SelectHistogram()
        {
            // Nothing changes when no measure is chosen or when no histogram exists for it, so the
            // previous histogram stays selected.
            var md = SelectedYAxisMeasure == null ? null : SelectedYAxisMeasure.Name;

            if (md == null)
            {
                return;
            }

            // Matches on the field name, which the list items carry as Name; the first match wins.
            var fresult = this.HistogramResult.Result.MeasureResults.Where(r => r.Measure == md).FirstOrDefault();

            if (fresult == null)
            {
                return;
            }

            // Compared by measure, so choosing the measure already shown does not raise another
            // notification.
            if (this.HistogramResult.SelectedResult == null || fresult.Measure != this.HistogramResult.SelectedResult.Measure)
            {
                this.HistogramResult.SelectedResult = fresult;
            }
        }

        // Sub-Objects

        public HistogramResultViewModel _histresult;
        public HistogramResultViewModel HistogramResult
        {
            get { return _histresult; }
            set
            {
                if (value != HistogramResult)
                {
                    _histresult = value;
                    OnPropertyChanged(nameof(HistogramResult));
                }
            }
        }

        private List<ListItemViewModelBase> _yAxisMeasures;
        public List<ListItemViewModelBase> YAxisMeasures
        {
            get { return _yAxisMeasures; }
            set
            {
                if (value != YAxisMeasures)
                {
                    _yAxisMeasures = value;
                    OnPropertyChanged(nameof(YAxisMeasures));
                }
            }
        }

        private ListItemViewModelBase _selectedYAxisMeasure;
        public ListItemViewModelBase SelectedYAxisMeasure
        {
            get { return _selectedYAxisMeasure; }
            set
            {
                if (value != SelectedYAxisMeasure)
                {
                    _selectedYAxisMeasure = value;
                    OnPropertyChanged(nameof(SelectedYAxisMeasure));
                    // Runs only when a different item is chosen, because the equality check above
                    // skips reassigning the same item.
                    SelectHistogram();
                }
            }
        }
    }
}
