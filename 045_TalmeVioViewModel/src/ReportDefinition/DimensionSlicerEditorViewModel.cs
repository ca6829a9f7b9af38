/*
 * Drives the editor for a dimension slicer and its underlying report. The constructor wraps the
 * slicer in child view models, fills the level list from the first column dimension, and works out
 * which of three query sources (automatic, cell range or manual text) the slicer currently uses.
 * Edits stay in the child view models and in the query fields until AcceptEdit writes ranges,
 * caption, dependencies, links and query text back to the slicer. CancelEdit rolls back the edit
 * but keeps the report's connection and rebuilds the report. Defaults can be copied between the
 * slicer and the application settings in either direction.
 */
using TalmeVio.Data;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;
using Serilog;
using System.Windows.Input;

using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.ViewModel.ReportDefinition
{
    public class DimensionSlicerEditorViewModel : ReportEditorViewModelBase
    {
        private bool _isQueryAutomatic;

        private bool _isQueryRange;

        private bool _isQueryManual;

        private RangeViewModel _queryRange;

        private string _queryText;
        public override string HelpUrl => "https://help.example/dimension-slicers-46582b23-6259-4255-ab38-c253f5034513";

        public DimensionSlicer Slicer { get; private set; }

        /// <summary>
        /// Edits the slicer and its report: every slicer type is offered, the levels of the
        /// column dimension are loaded, and the query source is read from the slicer's custom
        /// query text.
        /// </summary>
        public DimensionSlicerEditorViewModel(ApplicationContext ctx, DimensionSlicer slicer) : base(ctx, slicer.Report) {
            // DimensionSlicer must exist before DimensionChanged runs, because that method assigns
            // its Levels and asks it to populate the selection levels.
            EditingObject = Slicer = slicer;
            DimensionSlicer = new DimensionSlicerViewModel(ctx, slicer);
            ReportOptions = new DimensionSlicerReportOptionsViewModel(ctx, slicer);
            SlicerTypes = new ObservableCollection<DimensionSlicerTypeViewModel>(
                Enum.GetOrderedValues<DimensionSlicer.DimensionSlicerType>().Select(t => new DimensionSlicerTypeViewModel(ctx, t)));
            SaveDefaults = new RelayCommand(_ => OnSaveDefaults());
            LoadDefaults = new RelayCommand(_ => OnLoadDefaults());
            DimensionChanged();
            SetupQuerySource();
        }

        public DimensionSlicerViewModel DimensionSlicer { get; private set; }

        public ReportOptionsViewModel ReportOptions { get; private set; }

        /// <summary>
        /// The connection is captured before the base and option rollbacks run and restored
        /// afterwards, so the report is rebuilt against the same connection it had when cancel was
        /// pressed.
        /// </summary>
        public override void CancelEdit() {
            var existingConnection = Slicer.Report.Connection;
            base.CancelEdit();
            ReportOptions.CancelEdit();
            Slicer.Report.Connection = existingConnection;
            DataEngine.RebuildReport(Slicer.Report);
        }

        /// <summary>
        /// A fresh slicer object receives the current slicer's values. As both call sites use
        /// SetDefaults, the first argument is filled from the second, so here the settings are the
        /// target.
        /// </summary>
        private void OnSaveDefaults() {
            _ctx.Settings.SlicerDefaults = new DimensionSlicer();

            TalmeVio.Model.DimensionSlicer.SetDefaults(_ctx.Settings.SlicerDefaults, Slicer);

            _ctx.Settings.SaveSettings();
        }

        private void OnLoadDefaults() {
            TalmeVio.Model.DimensionSlicer.SetDefaults(Slicer, _ctx.Settings.SlicerDefaults);

            // A null property name tells bindings that every property may have changed, since
            // SetDefaults can touch any slicer value.
            OnPropertyChanged(null);
        }

        internal override void OnReportUpdated() {
            base.OnReportUpdated();
            // Runs after the base update so the flag is set on whatever Unused holds once the
            // update is done; it is skipped when there is none.
            if (Report.Unused != null) Report.Unused.AllowMultiselect = true;
        }

        private class DimensionSlicerReportOptionsViewModel : ReportOptionsViewModel
        {
            private readonly DimensionSlicer _slicer;

            public DimensionSlicerReportOptionsViewModel(ApplicationContext ctx, DimensionSlicer slicer) : base(ctx, slicer.Report) {
                _slicer = slicer;
            }

            /// <summary>
            /// The controller configures the slicer first, and only then does the base class apply
            /// its own report-level handling.
            /// </summary>
            protected override void ConfigureForDrillableAttributePaths(bool useDrillableAttrs) {
                new DimensionSlicerController(DataEngine, Workbook).ConfigureForDrillableAttributePaths(_slicer, useDrillableAttrs);

                base.ConfigureForDrillableAttributePaths(useDrillableAttrs);
            }
        }

        public DimensionSlicerTypeViewModel SlicerType {
            // Returns null when the slicer's current type has no entry in SlicerTypes.
            get => SlicerTypes.FirstOrDefault(t => t.SlicerType.Equals(Slicer.SlicerType));
            set {
                // Null and unchanged selections are ignored. A real change refreshes every binding
                // on the child view model, because the slicer type can affect many of its values.
                if (value != null && Slicer.SlicerType != value.SlicerType) {
                    Slicer.SlicerType = value.SlicerType;
                    DimensionSlicer.OnPropertyChanged(null);
                    OnPropertyChanged();
                }
            }
        }

        public ObservableCollection<DimensionSlicerTypeViewModel> SlicerTypes { get; set; }

        /// <summary>
        /// Slicer values are written before base.AcceptEdit and the report options accept. When
        /// Slicer is null, only those two accept steps run.
        /// </summary>
        public override void AcceptEdit() {
            if (Slicer != null) {
                Slicer.OutputRange = DimensionSlicer.OutputRange.Range;
                Slicer.InitialRange = DimensionSlicer.InitialRange.Range;
                Slicer.ActivateRangeOnSelection = DimensionSlicer.ActivateRangeOnSelection.Range;

                // A title range becomes a string range variable. Without one, the caption override
                // is cleared rather than left at its old value.
                if (DimensionSlicer.TitleOverrideRange.Range != null)
                    Slicer.CaptionOverride = new StringRangeVariable(DimensionSlicer.TitleOverrideRange.Range);
                else
                    Slicer.CaptionOverride = null;

                if (DimensionSlicer.HasDependsOn) DimensionSlicer.AcceptDependsOnValue();

                new ReportLinkController(Workbook).UpdateCustomSelectionLinks(Slicer);
                AcceptQuerySource();
            }

            base.AcceptEdit();
            ReportOptions.AcceptEdit();
        }

        /// <summary>
        /// True only when the column axis has no dimensions and no pivot field is set. If Slicer or
        /// Report is null, the lifted comparison yields false and the pivot field is never read, so
        /// the value is never actually null.
        /// </summary>
        public bool? IsColumnsEmpty => Slicer?.Report?.Axes[Data.ReportDefinition.Axes.Columns].Dimensions.Count == 0 && string.IsNullOrEmpty(Slicer.PivotDBField);

        /// <summary>
        /// With no report, no connection or no column dimension, the list stays empty and the
        /// slicer gets no levels. Otherwise the first column dimension's hierarchy levels are
        /// loaded and sorted by LevelNumber, e.g. levels 2, 0, 1 become 0, 1, 2.
        /// </summary>
        public void DimensionChanged() {
            var level = new System.Collections.Generic.List<LevelViewModel>();

            if (Slicer.Report != null && Slicer.Report.Connection != null) {
                var dim = Slicer.Report.Axes[Data.ReportDefinition.Axes.Columns].Dimensions.FirstOrDefault();
                if (dim != null)
                    level = new System.Collections.Generic.List<LevelViewModel>(DataEngine.GetHierLevels(Slicer.Report.Connection, dim.UniqueName).Select(l => new LevelViewModel(_ctx, l)).OrderBy(l => l.LevelNumber));
            }


            DimensionSlicer.Levels = level;
            DimensionSlicer.PopulateSelectionLevels();
        }

        public void PivotDBFieldDragged() => OnPropertyChanged("IsColumnsEmpty");

        /// <summary>
        /// A dimension dragged onto the slicer replaces any pivot field, so the field is cleared
        /// before the levels are reloaded and IsColumnsEmpty is re-evaluated.
        /// </summary>
        public void DimensionDragged() {
            DimensionSlicer.PivotDBField = null;
            DimensionChanged();
            OnPropertyChanged("IsColumnsEmpty");
        }

        public ICommand SaveDefaults { get; set; }

        public ICommand LoadDefaults { get; set; }

        /// <summary>
        /// Exactly one of the three mode flags is set to true here. QueryRange always ends up
        /// non-null: it is either bound to the existing range variable or set to a new, empty
        /// range.
        /// </summary>
        private void SetupQuerySource()
        {
            QueryRange = null;

            if (Slicer.HasCustomQueryText)
            {
                if (Slicer.CustomQueryText is IRangeVariable)
                {
                    QueryRange = new RangeViewModel(Context, Slicer.CustomQueryText, true, null);
                    IsQueryRange = true;
                }
                else
                {
                    IsQueryManual = true;
                }
            }
            else
            {
                IsQueryAutomatic = true;
            }

            if (QueryRange == null)
                QueryRange = new RangeViewModel(Context, true);

            try
            {
                // The text comes from the engine's command text for the report, whatever the mode.
                // If that call throws, the exception message is shown in its place.
                QueryText = DataEngine.GetCommandText(Report.Report);
            }
            catch (System.Exception ex)
            {
                QueryText = ex.Message;                
            }
        }

        /// <summary>
        /// The flags are independent fields, so the order of checks decides the result when more
        /// than one is true: range wins over manual, and manual wins over automatic. Automatic mode
        /// clears any custom query.
        /// </summary>
        private void AcceptQuerySource()
        {
            if (IsQueryRange)
            {
                Slicer.CustomQueryText = new StringRangeVariable(QueryRange.Range);
            }
            else if (IsQueryManual)
            {
                Slicer.CustomQueryText = new StringVariable(QueryText);
            }
            else
            {
                Slicer.CustomQueryText = null;
            }
        }

        /// <summary>
        /// This setter and the four below it raise a change notification only when the value
        /// actually differs.
        /// </summary>
        public bool IsQueryAutomatic
        {
            get => _isQueryAutomatic;
            set
            {
                if (IsQueryAutomatic != value)
                {
                    _isQueryAutomatic = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsQueryRange
        {
            get => _isQueryRange;
            set
            {
                if (IsQueryRange != value)
                {
                    _isQueryRange = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsQueryManual
        {
            get => _isQueryManual;
            set
            {
                if (IsQueryManual != value)
                {
                    _isQueryManual = value;
                    OnPropertyChanged();
                }
            }
        }

        public RangeViewModel QueryRange
        {
            get => _queryRange;
            set
            {
                if (QueryRange != value)
                {
                    _queryRange = value;
                    OnPropertyChanged();
                }
            }
        }

        public string QueryText
        {
            get => _queryText;
            set
            {
                if (QueryText != value)
                {
                    _queryText = value;
                    OnPropertyChanged();
                }
            }
        }

        public string QueryLanguage => ConnectionTypeViewModel.GetQueryLanguage(Slicer);

        /// <summary>
        /// The caption is looked up through GetString, using the QueryLanguage value as the key.
        /// </summary>
        public string QueryLanguageCaption => this.GetString(QueryLanguage);
    }
}
