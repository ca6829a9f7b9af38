/*
 * Lets the user pick one measure of an attribute's data and shows that measure's forecast through
 * ForecastResult.SelectedResult. The constructor builds the measure list sorted by caption and
 * starts on the first measure result, without setting a Y selection. After that, each change of
 * SelectedYAxisMeasure looks up the forecast for that measure by name.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class AttributeForecastViewModel : ViewModelBase
    {
        protected AnalysisResultCollection _results;
        protected AttributeAnalysisResultCollection _attrresults;
        protected ForecastTestResult _result;

        public AttributeForecastViewModel(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults, ForecastTestResult result)
            : base(ctx)
        {
            _results = results;
            _attrresults = attrresults;
            _result = result;

            PopulateYAxisMeasures();

            this.ForecastResult = new ForecastResultViewModel(this.Context, _results, _attrresults, result);
            // FirstOrDefault leaves the selection null when the forecast holds no measure results.
            var factual = this.ForecastResult.Result.MeasureResults.FirstOrDefault();
            this.ForecastResult.SelectedResult = factual;
        }

        private void PopulateYAxisMeasures()
        {
            YAxisMeasures = _attrresults.Data.ValueColumns.OrderBy(m => m.Caption).Select(m => new ListItemViewModelBase(this.Context, m.FieldName, m.Caption)).ToList();
        }

        private void SelectForecast()
        {
            // Nothing changes when no measure is chosen or when the forecast has no result for it,
            // so the previous forecast stays selected.
            var md = SelectedYAxisMeasure == null ? null : SelectedYAxisMeasure.Name;

            if (md == null)
            {
                return;
            }

            // Matches on the field name, which the list items carry as Name; the first match wins.
            var fresult = this.ForecastResult.Result.MeasureResults.Where(r => r.Measure == md).FirstOrDefault();

            if (fresult == null)
            {
                return;
            }

            // Compared by measure, so choosing the measure already shown does not raise another
            // notification.
            if (this.ForecastResult.SelectedResult == null || fresult.Measure != this.ForecastResult.SelectedResult.Measure)
            {
                this.ForecastResult.SelectedResult = fresult;
            }
        }

        // Sub-Objects

        public ForecastResultViewModel _histresult;
        public ForecastResultViewModel ForecastResult
        {
            get { return _histresult; }
            set
            {
                if (value != ForecastResult)
                {
                    _histresult = value;
                    OnPropertyChanged(nameof(ForecastResult));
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
                    SelectForecast();
                }
            }
        }
    }
}
