/*
 * Edits an AnalysisSettings object through a level picker for a connection and two flags that
 * write straight into the settings. The constructor builds the picker and then runs the
 * auto-selection once, so dimensions start out checked. All three selection commands set check
 * boxes through one recursive walk. Checked levels reach the settings only through AcceptChanges,
 * which runs on save and on AcceptEdit; until then the picker alone holds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.Model.Analysis;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Repository;
using TalmeVio.View;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public partial class AnalysisSettingsViewModel : ViewModelBase
    {
        AnalysisSettings _settings;
        Connection _conn;
        IEnumerable<string> _tuple;

        public AnalysisSettingsViewModel(ApplicationContext ctx, Connection conn, AnalysisSettings settings, IEnumerable<string> tuple)
            : base(ctx)
        {
            _settings = settings;
            _conn = conn;
            _tuple = tuple;

            Levels = new LevelPickerViewModel(conn, null);

            SelectAutoDimensions = new RelayCommand(DoSelectAutoDimensions);
            SelectAllDimensions = new RelayCommand(DoSelectAllDimensions);
            SelectNoneDimensions = new RelayCommand(DoSelectNoneDimensions);

            SaveSettings = new RelayCommand(DoSaveSettings);

            // This must come after the Levels assignment, because the selection walks
            // Levels.Nodes.
            SelectAutoDimensions.Execute(null);
        }

        // Sub-Objects

        private LevelPickerViewModel _levels;
        public LevelPickerViewModel Levels
        {
            get { return _levels; }
            set
            {
                if (value != this.Levels)
                {
                    _levels = value;
                    OnPropertyChanged(nameof(Levels));
                }
            }
        }

        // Properties

        public bool AttributeSelectionAuto
        {
            get { return _settings.AttributeSelectionType == AnalysisSettings.AttributeSelectionTypes.Automatic; }
            set
            {
                // True maps to Automatic and false to Manual. The notification fires only when the
                // stored type actually changes.
                var newSelectionType = value ? AnalysisSettings.AttributeSelectionTypes.Automatic : AnalysisSettings.AttributeSelectionTypes.Manual;

                if (newSelectionType != _settings.AttributeSelectionType)
                {
                    _settings.AttributeSelectionType = newSelectionType;
                    OnPropertyChanged(nameof(AttributeSelectionAuto));
                }
            }
        }

        public bool OnlyQueryDistinctAttributes
        {
            get { return _settings.OnlyQueryDistinctAttributes; }
            set
            {
                if (value != this.OnlyQueryDistinctAttributes)
                {
                    _settings.OnlyQueryDistinctAttributes = value;
                    OnPropertyChanged(nameof(OnlyQueryDistinctAttributes));
                }
            }
        }

        public ICommand SelectAutoDimensions { get; private set; }
        public ICommand SelectAllDimensions { get; private set; }
        public ICommand SelectNoneDimensions { get; private set; }

        public ICommand SaveSettings { get; private set; }

        private void DoSelectAutoDimensions(object o)
        {
            // A fresh AnalysisSettings is passed rather than _settings, so the automatic pick for
            // _tuple does not depend on the values being edited here. The measures output is
            // discarded.
            var analyser = new Analyser(this.DataEngine, _conn, new AnalysisSettings());
            analyser.GetAutoDimensionsAndMeasures(_tuple, out var dims, out var _);

            // Checks a dimension node exactly when its name is in the automatic list, and unchecks
            // every other dimension node.
            SelectDimensions(un => dims.Contains(un));
        }

        /// <summary>
        /// Takes the checked levels into the settings and keeps the settings in the workbook, which
        /// saves them with it.
        /// </summary>
        private void DoSaveSettings(object o)
        {
            AcceptChanges();
            // The Contains check stops the same settings object from being added twice when it is
            // saved more than once.
            if (!Workbook.AnalysisSettingsCollection.Contains(_settings))
            {
                Workbook.AnalysisSettingsCollection.Add(_settings);
            }
        }

        private void DoSelectAllDimensions(object o)
        {
            SelectDimensions(_ => true);
        }

        private void DoSelectNoneDimensions(object o)
        {
            SelectDimensions(_ => false);
        }

        private void SelectDimensions(Predicate<string> select)
        {
            SelectDimensions(select, Levels.Nodes);
        }

        /// <summary>
        /// Sets IsChecked only on dimension nodes and never walks below them. Other nodes are
        /// entered only if their children are already loaded, so unloaded branches keep their
        /// state.
        /// </summary>
        private static void SelectDimensions(Predicate<string> select, IEnumerable<OlapNodeViewModel> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.Type == OlapObjectType.Dimension)
                {
                    node.IsChecked = select(node.Name);
                }
                else if (node.ChildrenLoaded)
                {
                    SelectDimensions(select, node.Children.OfType<OlapNodeViewModel>());
                }
            }
        }

        public override void AcceptEdit()
        {
            AcceptChanges();
            // AcceptChanges runs first so the levels are already in the settings when the base
            // AcceptEdit runs.
            base.AcceptEdit();
        }

        private void AcceptChanges()
        {
            // Clearing and then refilling leaves the settings holding exactly the picker's current
            // selection. An empty selection leaves the list empty.
            _settings.Levels.Clear();
            _settings.Levels.AddRange(Levels.GetSelectedLevels());
        }
    }
}
