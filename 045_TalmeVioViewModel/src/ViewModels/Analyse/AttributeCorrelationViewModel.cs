/*
 * Lets the user pick a Y measure and an X measure of one attribute's data and shows the
 * correlation for that pair. Choosing Y rebuilds the X list with each measure's correlation to Y.
 * Choosing either side normalises the pair into CorrelationResult.SelectedCombinationResult, with
 * Measure1 as Y and Measure2 as X. The constructor builds both lists before CorrelationResult
 * exists; this works only because no Y is selected yet. It then preselects the strongest non-exact
 * combination.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class AttributeCorrelationViewModel : ViewModelBase
    {
        protected AnalysisResultCollection _results;
        protected AttributeAnalysisResultCollection _attrresults;
        protected CorrelationTestResult _result;

        public AttributeCorrelationViewModel(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults, CorrelationTestResult result)
            : base(ctx)
        {
            _results = results;
            _attrresults = attrresults;
            _result = result;

            PopulateYAxisMeasures();
            PopulateXAxisMeasures();

            this.CorrelationResult = new CorrelationResultViewModel(this.Context, _results, _attrresults, result);
            // Example: with ExactMatchThreshold 0.99 and absolute values 0.995, 0.8 and 0.5, the
            // 0.995 pair is filtered out and 0.8 is selected.
            var cr = CorrelationResult.Result.CombinationResults.Where(r => r.AbsValue < CorrelationResult.Result.Test.ExactMatchThreshold).ItemWithMaxOrDefault(r => r.AbsValue); // << select first ignoring exact combinations
            CorrelationResult.SelectedCombinationResult = cr;
        }

        private void PopulateYAxisMeasures()
        {
            // Item names are field names and the captions are the display text; the list is sorted
            // by caption.
            YAxisMeasures = _attrresults.Data.ValueColumns.OrderBy(m => m.Caption).Select(m => new ListItemViewModelBase(this.Context, m.FieldName, m.Caption)).ToList();
        }

        private void PopulateXAxisMeasures()
        {
            // Maps each measure paired with the selected Y to its correlation value, and a later
            // combination for the same partner overwrites an earlier one. For Y = Sales, the pair
            // (Cost, Sales, 0.7) gives correlations["Cost"] = 0.7.
            var correlations = new Dictionary<string, double>();

            if (SelectedYAxisMeasure != null)
            {
                foreach (var c in CorrelationResult.Result.CombinationResults)
                {
                    if (c.Measure1 == SelectedYAxisMeasure.Name || c.Measure2 == SelectedYAxisMeasure.Name)
                    {
                        var key = c.Measure1 == SelectedYAxisMeasure.Name ? c.Measure2 : c.Measure1;
                        correlations[key] = c.Value;
                    }
                }
            }

            // The name is kept because the rebuilt list holds new item objects, so the old
            // selection has to be found again by name afterwards.
            var selection = SelectedXAxisMeasure?.Name;

            // Any measure without a combination with Y gets NaN. This includes Y itself unless a
            // pair of Y with itself exists.
            var ms = _attrresults.Data.ValueColumns.Select(m => { if (!correlations.TryGetValue(m.FieldName, out double v)) v = double.NaN; return new ListItemWithValue(this.Context, m.FieldName, m.Caption, v); });

            // Double comparison ranks NaN below every number, so when sorted by value the
            // uncorrelated measures come last.
            ms = XMeasuresOrderByValue ? ms.OrderByDescending(m => m.Value) : ms.OrderBy(m => m.Caption);

            XAxisMeasures = ms.ToList();

            if (selection != null)
            {
                // Reselects the same measure in the new list, or clears the selection if it is
                // gone. Either way the new value differs from the old item, so the setter runs
                // SelectCorrelationCombination.
                SelectedXAxisMeasure = XAxisMeasures.FirstOrDefault(m => m.Name == selection);
            }
        }

        private void SelectCorrelationCombination()
        {
            var m1 = SelectedYAxisMeasure?.Name;
            var m2 = SelectedXAxisMeasure?.Name;

            if (m1 == null || m2 == null)
            {
                return;
            }

            CorrelationCombinationResult cr; 
            // The same measure on both axes has no stored combination, so a synthetic one with
            // value 1 is used.
            if (m1==m2)
            {
                cr = new CorrelationCombinationResult() { Measure1 = m1, Measure2 = m1, Value = 1 }; // << need a dummy correlation result for straight forecast
            }
            else
            {
                cr = CorrelationResult.Result.CombinationResults.Where(cr => (cr.Measure1 == m1 && cr.Measure2 == m2) || (cr.Measure1 == m2 && cr.Measure2 == m1)).FirstOrDefault();
                if (cr == null)
                {
                    // A pair missing from the test results is still selected, with NaN as its
                    // value.
                    cr = new CorrelationCombinationResult() { Measure1 = m1, Measure2 = m2, Value = double.NaN };
                }
                else if (cr.Measure1==m2)
                {
                    // Example: Y = Cost and X = Sales with the stored pair (Sales, Cost, 0.7)
                    // yields (Cost, Sales, 0.7).
                    cr = new CorrelationCombinationResult() { Measure1 = m1, Measure2 = m2, Value = cr.Value }; // << need to normalise the order
                }
            }

            // Only measure names are compared, so a newly built but equal pair neither replaces
            // the selection nor raises a notification.
            if (CorrelationResult.SelectedCombinationResult == null || cr.Measure1 != CorrelationResult.SelectedCombinationResult.Measure1 || cr.Measure2 != CorrelationResult.SelectedCombinationResult.Measure2)
            {
                CorrelationResult.SelectedCombinationResult = cr;
            }
        }

        // Sub-Objects

        public CorrelationResultViewModel _correlationresult;
        public CorrelationResultViewModel CorrelationResult
        {
            get { return _correlationresult; }
            set
            {
                if (value != CorrelationResult)
                {
                    _correlationresult = value;
                    OnPropertyChanged(nameof(CorrelationResult));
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
                    // X is rebuilt first so its values relate to the new Y. That rebuild may
                    // itself select a combination through SelectedXAxisMeasure; the call after it
                    // settles the final pair.
                    PopulateXAxisMeasures();
                    SelectCorrelationCombination();
                }
            }
        }

        private bool _xMeasuresOrderByValue;
        public bool XMeasuresOrderByValue
        {
            get { return _xMeasuresOrderByValue; }
            set
            {
                if (value != XMeasuresOrderByValue)
                {
                    _xMeasuresOrderByValue = value;
                    OnPropertyChanged(nameof(XMeasuresOrderByValue));
                    // Only the order changes: the values stay the same and the X selection is
                    // found again by name.
                    PopulateXAxisMeasures();
                }
            }
        }

        private List<ListItemWithValue> _xAxisMeasures;
        public List<ListItemWithValue> XAxisMeasures
        {
            get { return _xAxisMeasures; }
            set
            {
                if (value != XAxisMeasures)
                {
                    _xAxisMeasures = value;
                    OnPropertyChanged(nameof(XAxisMeasures));
                }
            }
        }

        private ListItemViewModelBase _selectedXAxisMeasure;
        public ListItemViewModelBase SelectedXAxisMeasure
        {
            get { return _selectedXAxisMeasure; }
            set
            {
                if (value != SelectedXAxisMeasure)
                {
                    _selectedXAxisMeasure = value;
                    OnPropertyChanged(nameof(SelectedXAxisMeasure));
                    SelectCorrelationCombination();
                }
            }
        }
    }
}
