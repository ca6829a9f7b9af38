/*
 * Lets the user pick an attribute and a measure from a set of summary test results, and shows the
 * one matching measure result. Selecting an attribute rebuilds the measure list and tries to keep
 * the previous measure by name. Selecting either item recomputes SelectedResult. Captions for each
 * attribute level and measure come from the connection through DataEngine. The constructor selects
 * the first attribute, which leads to the first measure and its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.View.Statistics.Analysis;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class SummaryResultsOverviewViewModel : ViewModelBase
    {
        private Connection _conn;

        private List<Tuple<AttributeAnalysisResultCollection, SummaryTestResult>> _results;

        private List<ListItemViewModelBase> _attributes;
        private ListItemViewModelBase _selectedAttribute;

        private List<ListItemViewModelBase> _measures;
        private ListItemViewModelBase _selectedMeasure;

        private SummaryMeasureResultViewModel _selectedResult;

        public SummaryResultsOverviewViewModel(ApplicationContext ctx, Connection conn, IEnumerable<Tuple<AttributeAnalysisResultCollection, SummaryTestResult>> results) : base(ctx)
        {
            _conn = conn;

            // Copied to a list so the queries below do not enumerate the caller's sequence again
            // each time.
            _results = results.ToList();

            UpdateAttributes();
        }

        private void UpdateAttributes()
        {
            var res = from r in _results
                      select new ListItemViewModelBase(
                          Context, 
                          r.Item1.Attribute,
                          DataEngine.GetLevelProp(_conn, r.Item1.Attribute, "LEVEL_CAPTION")
                          );
            Attributes = res.ToList();
            SelectedAttribute = Attributes.FirstOrDefault();
        }


        public List<ListItemViewModelBase> Attributes
        {
            get { return _attributes; }
            set
            {
                if (value != Attributes)
                {
                    _attributes = value;
                    OnPropertyChanged("Attributes");
                }
            }
        }

        public ListItemViewModelBase SelectedAttribute
        {
            get { return _selectedAttribute; }
            set
            {
                if (value != SelectedAttribute)
                {
                    _selectedAttribute = value;
                    OnPropertyChanged("SelectedAttribute");

                    UpdateMeasures();
                    // This is still called after UpdateMeasures, which covers the case where
                    // SelectedMeasure did not change. The guard in UpdateSelectedResult skips a
                    // rebuild when nothing differs.
                    UpdateSelectedResult();
                }
            }
        }

        private void UpdateMeasures()
        {
            // The measure list holds the distinct names across all results, not just the selected
            // attribute's. For example, if A has M1 and M2 and B has M2 and M3, both list M1, M2
            // and M3, and picking M3 under A gives a null SelectedResult.
            var res = from m in (from r in _results from mr in r.Item2.MeasureResults select mr.Measure).Distinct()
                      select new ListItemViewModelBase(
                          Context,
                          m,
                          DataEngine.GetMeasureProp(_conn, m, "MEASURE_CAPTION")
                          );


            string selectedMeasure = SelectedMeasure?.Name;

            Measures = res.ToList();

            // The new list items are new objects, so the previous choice is matched by Name. It
            // falls back to the first measure, or to null when the list is empty.
            var selected = Measures.FirstOrDefault(m => m.Name == selectedMeasure) ?? Measures.FirstOrDefault();

            SelectedMeasure = selected;
        }

        public List<ListItemViewModelBase> Measures
        {
            get { return _measures; }
            set
            {
                if (value != Measures)
                {
                    _measures = value;
                    OnPropertyChanged("Measures");
                }
            }
        }

        public ListItemViewModelBase SelectedMeasure
        {
            get { return _selectedMeasure; }
            set
            {
                if (value != SelectedMeasure)
                {
                    _selectedMeasure = value;
                    OnPropertyChanged("SelectedMeasure");

                    UpdateSelectedResult();
                }
            }
        }


        private void UpdateSelectedResult()
        {
            // Returns without changes when either selection is missing, or when the shown result
            // already has the same attribute and measure names.
            if (SelectedAttribute == null || SelectedMeasure == null || (SelectedResult?.Attribute == SelectedAttribute.Name && SelectedResult?.Measure == SelectedMeasure.Name))
            {
                return;
            }

            var r = from tupr in _results
                    where tupr.Item1.Attribute == SelectedAttribute.Name
                    from mres in tupr.Item2.MeasureResults
                    let a = new { r = tupr, mres = mres }
                    where a.mres.Measure == SelectedMeasure.Name
                    select a.mres;

            // If several results share the attribute, the first one in input order is used.
            var result = r.FirstOrDefault();

            SelectedResult = result is null ? null : new SummaryMeasureResultViewModel(Context, SelectedAttribute.Name, result);
        }

        public SummaryMeasureResultViewModel SelectedResult
        {
            get { return _selectedResult; }
            set
            {
                if (value != SelectedResult)
                {
                    _selectedResult = value;
                    OnPropertyChanged("SelectedResult");
                }
            }
        }
    }
}
