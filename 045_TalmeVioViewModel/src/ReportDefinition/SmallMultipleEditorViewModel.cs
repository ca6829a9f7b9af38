using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using static TalmeVio.Model.SmallMultipleChart;

namespace TalmeVio.ViewModel.ReportDefinition
{
    /// <summary>
    /// Edits the data side of a small-multiple (dynamic) chart: its chart type, the hierarchies on
    /// its axes, the measures picked for the X, Y and Z values, the series compared in a business
    /// chart, and the errors found when the chart is validated. Changes go straight to the chart.
    /// </summary>
    public class SmallMultipleEditorViewModel : ReportEditorViewModelBase
    {
        private SmallMultipleChartTypeViewModel _selectedChartType;
        private LevelViewModel _selectedPeriodLevel;
        private string _valuesError, _xValueError, _yValueError, _zValueError, _categoriesError, _businessChartSeriesError;

        public SmallMultipleEditorViewModel(ApplicationContext ctx, SmallMultipleChart chart)
            : base(ctx, chart)
        {
            Chart = chart;
            ChartTypes = CreateChartTypes();
            _selectedChartType = ChartTypes.SelectMany(g => g.Children).OfType<SmallMultipleChartTypeViewModel>().FirstOrDefault(IsChartOfType);
            SetupXYZSelections();
            SetupSeriesSelectionControls();
            EditTooltips = new RelayCommand(_ => OnEditTooltips(), _ => CanEditTooltips);
        }

        public SmallMultipleChart Chart { get; private set; }

        public string Title => Chart.Title;

        public bool UseCachedData => Chart.UseCachedData;

        public HierarchyViewModel SelectedHierarchy => Report.SelectedHierarchy;

        /// <summary>
        /// True while the member pickers are being pointed at a new dimension, so the views do not
        /// treat that as a pick.
        /// </summary>
        public bool UpdatingMemberSelectorsDimension { get; private set; }

        #region batched changes

        /// <summary>
        /// Begin and End bracket a group of changes, so a listener applies them once.
        /// </summary>
        public event EventHandler BeginChangingProperties;
        public event EventHandler EndChangingProperties;

        protected void OnBeginChangingProperties() => BeginChangingProperties?.Invoke(this, EventArgs.Empty);

        protected void OnEndChangingProperties() => EndChangingProperties?.Invoke(this, EventArgs.Empty);

        #endregion

        #region chart types

        /// <summary>
        /// Groups of chart types: the plain series types, the custom types, the business chart
        /// definitions and the map plots.
        /// </summary>
        public ObservableCollection<SmallMultipleChartTypeViewModel> ChartTypes { get; private set; }

        private ObservableCollection<SmallMultipleChartTypeViewModel> CreateChartTypes()
        {
            var standard = Group("Standard", System.Enum.GetValues(typeof(SeriesChartType)).Cast<SeriesChartType>()
                .Select(t => new SmallMultipleChartTypeViewModel(_ctx, t.ToString(), t, valueCount: t == SeriesChartType.Bubble ? 3 : t == SeriesChartType.Point ? 2 : 1)));
            var custom = Group("Custom", new[] { CustomChartTypes.Bump, CustomChartTypes.Marimekko }
                .Select(t => new SmallMultipleChartTypeViewModel(_ctx, t.ToString(), SeriesChartType.Column, customChartType: t)));
            var business = Group("Business", System.Enum.GetValues(typeof(BusinessChart.ChartDefs)).Cast<BusinessChart.ChartDefs>().Where(d => d != BusinessChart.ChartDefs.None)
                .Select(d => new SmallMultipleChartTypeViewModel(_ctx, d.ToString(), SeriesChartType.Column, customChartType: CustomChartTypes.Business, busTypeDef: d)));
            var map = Group("Map", System.Enum.GetValues(typeof(JavascriptChartOptions.MapPlotTypes)).Cast<JavascriptChartOptions.MapPlotTypes>().Where(m => m != JavascriptChartOptions.MapPlotTypes.None)
                .Select(m => new SmallMultipleChartTypeViewModel(_ctx, m.ToString(), SeriesChartType.Point, customChartType: CustomChartTypes.Map, valueCount: m == JavascriptChartOptions.MapPlotTypes.PointSize ? 3 : 2, mapType: m)));
            return new ObservableCollection<SmallMultipleChartTypeViewModel> { standard, custom, business, map };
        }

        private SmallMultipleChartTypeViewModel Group(string name, IEnumerable<SmallMultipleChartTypeViewModel> types)
        {
            var group = new SmallMultipleChartTypeViewModel(_ctx, name, SeriesChartType.Column);
            foreach (var t in types)
                group.Children.Add(t);
            return group;
        }

        private SeriesTemplate SeriesTemplate => Chart.Template.ChartArea.AxisY.SeriesTemplate;

        private bool IsChartOfType(SmallMultipleChartTypeViewModel t)
        {
            if (t.CustomChartType != Chart.CustomChartType)
                return false;
            switch (t.CustomChartType) {
                case CustomChartTypes.Map:
                    return t.MapType == Chart.JsOptions.MapType;
                case CustomChartTypes.Business:
                    return true;
                case CustomChartTypes.None:
                    return t.SeriesChartType == SeriesTemplate.Type;
                default:
                    return true;
            }
        }

        public SmallMultipleChartTypeViewModel SelectedChartType
        {
            get { return _selectedChartType; }
            set
            {
                if (value == null || value == _selectedChartType)
                    return;
                _selectedChartType = value;
                Chart.CustomChartType = value.CustomChartType;
                SeriesTemplate.Type = value.SeriesChartType;
                SeriesTemplate.MarkerStyle = value.MarkerStyle;
                SeriesTemplate.MarkerStyleEx = value.MarkerStyleEx;
                if (value.CustomChartType == CustomChartTypes.Map)
                    Chart.JsOptions.MapType = value.MapType;
                FixupUsedAxes();
                SetupXYZSelections();
                SetupSeriesSelectionControls();
                OnPropertyChanged(null);
            }
        }

        /// <summary>
        /// Readies the chart for a change of type: an XY chart turning into one that is not (or
        /// back) has its measure picks cleared, since they no longer fit. Returns the type to
        /// select.
        /// </summary>
        public SmallMultipleChartTypeViewModel SetupNewChartType(SmallMultipleChartTypeViewModel type)
        {
            Chart.LastChartWasXY = Chart.IsXYChart;
            if (_selectedChartType != null && type.ValueCount != _selectedChartType.ValueCount)
                Chart.MeasureColumns.Clear();
            return type;
        }

        public bool IsBusinessChart => Chart.CustomChartType == CustomChartTypes.Business;

        public bool CanHaveSeries => Chart.CustomChartType != CustomChartTypes.Business && Chart.CustomChartType != CustomChartTypes.Map;

        public bool CanHaveAnimation => Chart.CustomChartType != CustomChartTypes.Business;

        public bool CanAutoWrap => Chart.CanWrapChartAreas;

        public bool CanEditTooltips => Chart.CustomChartType == CustomChartTypes.None;

        public ICommand EditTooltips { get; private set; }

        /// <summary>
        /// The tooltips are the second member set of the XYZ dimension (see
        /// SmallMultipleChart.HasTooltips); the member set editor edits it, added if missing.
        /// </summary>
        private void OnEditTooltips()
        {
            Dimension xyz;
            if (!CanEditTooltips || !Report.Report.TryFindDimension(Chart.XYZHierarchy, out xyz))
                return;
            while (xyz.MemberSets.Count < 2)
                xyz.MemberSets.Add(new MemberSet());
            var sets = new List<MemberSetViewModel>();
            var vm = new MemberSetViewModel(Context, xyz.MemberSets[1], sets, Report.Report, xyz);
            sets.Add(vm);
            if (MemberSetViewModel.ShowForm(vm, xyz, Report.Report))
                OnPropertyChanged(null);
        }

        public string EditTooltipsTooltip => GetString(CanEditTooltips ? "EditTooltips_Tooltip" : "EditTooltipsNotAvailable_Tooltip");

        public bool ShowXYZValues => !string.IsNullOrEmpty(Chart.XYZHierarchy);

        public bool ShowZValue => SelectedChartType?.HasZValues == true;

        /// <summary>
        /// Colours the values by category; for a chart with Z values the Z value gives the colour.
        /// </summary>
        public bool UseColoursInChart
        {
            get { return SeriesTemplate.ColourByCategory; }
            set { if (SeriesTemplate.ColourByCategory != value) { SeriesTemplate.ColourByCategory = value; OnPropertyChanged(); } }
        }

        #endregion

        #region value and series pickers

        public MemberPickerViewModel XAxisSelection { get; protected set; }
        public MemberPickerViewModel YAxisSelection { get; protected set; }
        public MemberPickerViewModel ZAxisSelection { get; protected set; }

        public MemberPickerViewModel FirstSeriesMemberSelection { get; set; }
        public MemberPickerViewModel SecondSeriesMemberSelection { get; set; }

        /// <summary>
        /// Points the Y, X and Z pickers at the measures of the XYZ hierarchy, each holding the
        /// member picked before (in Y, X, Z order).
        /// </summary>
        internal virtual void SetupXYZSelections()
        {
            Dimension xyz = null;
            Report.Report.TryFindDimension(Chart.XYZHierarchy, out xyz);
            var picks = xyz?.MemberSelections.ToList() ?? new List<MemberSelection>();
            UpdatingMemberSelectorsDimension = true;
            try {
                YAxisSelection = CreatePicker(xyz, picks.ElementAtOrDefault(0));
                XAxisSelection = CreatePicker(xyz, picks.ElementAtOrDefault(1));
                ZAxisSelection = CreatePicker(xyz, picks.ElementAtOrDefault(Chart.RequiredXYZMemberCount < 3 && Chart.HasZValues ? 1 : 2));
            }
            finally {
                UpdatingMemberSelectorsDimension = false;
            }
            OnPropertyChanged(nameof(XAxisSelection));
            OnPropertyChanged(nameof(YAxisSelection));
            OnPropertyChanged(nameof(ZAxisSelection));
            OnPropertyChanged(nameof(ShowXYZValues));
        }

        /// <summary>
        /// Points the two pickers of a business chart's compared series at the first row dimension.
        /// </summary>
        public void SetupSeriesSelectionControls()
        {
            var dim = Report.Report.Axes[Axes.Rows].Dimensions.FirstOrDefault();
            var picks = dim?.MemberSelections.ToList() ?? new List<MemberSelection>();
            UpdatingMemberSelectorsDimension = true;
            try {
                FirstSeriesMemberSelection = CreatePicker(dim, picks.ElementAtOrDefault(0));
                SecondSeriesMemberSelection = CreatePicker(dim, picks.ElementAtOrDefault(1));
            }
            finally {
                UpdatingMemberSelectorsDimension = false;
            }
            OnPropertyChanged(nameof(FirstSeriesMemberSelection));
            OnPropertyChanged(nameof(SecondSeriesMemberSelection));
        }

        private MemberPickerViewModel CreatePicker(Dimension dim, MemberSelection selection)
        {
            var picker = new MemberPickerViewModel(Context, Report.Report.Connection);
            if (dim != null)
                picker.SetDimension(dim, selection);
            return picker;
        }

        internal override void OnAxisUpdated(Axes axis)
        {
            base.OnAxisUpdated(axis);
            if (axis == Axes.Rows)
                SetupSeriesSelectionControls();
            else
                SetupXYZSelections();
        }

        #endregion

        #region business chart

        /// <summary>
        /// The axis holding the business chart's category hierarchy.
        /// </summary>
        public AxisViewModel BusinessChartCategory => Report.AxisVMs[Chart.SeriesAxis.LogicalAxis];

        private BusinessChartPart FirstPart => Chart.BusinessChart.Parts.FirstOrDefault();

        /// <summary>
        /// Makes a hierarchy the business chart's category and lists its levels.
        /// </summary>
        public void BusinessChartCategoryMove(string dim)
        {
            if (string.IsNullOrEmpty(dim) || FirstPart == null)
                return;
            DimensionSelected(dim);
            FirstPart.CategoryHierarchy = new StringVariable(dim);
            PopulatePeriodLevels(dim);
        }

        private void PopulatePeriodLevels(string dim)
        {
            PeriodLevels = Report.Report.Connection == null || string.IsNullOrEmpty(dim) ? null
                : DataEngine.GetHierLevels(Report.Report.Connection, dim).Select(l => new LevelViewModel(_ctx, l)).OrderBy(l => l.LevelNumber).ToList();
            _selectedPeriodLevel = PeriodLevels?.FirstOrDefault(l => l.Name == (IsPeriodLevel ? FirstPart.PeriodLevel : FirstPart.CategoryLevel)?.Value);
            OnPropertyChanged(nameof(PeriodLevels));
            OnPropertyChanged(nameof(SelectedPeriodLevel));
        }

        public List<LevelViewModel> PeriodLevels { get; private set; }

        /// <summary>
        /// The level a period comparison (or a category comparison) compares at.
        /// </summary>
        public LevelViewModel SelectedPeriodLevel
        {
            get { return _selectedPeriodLevel; }
            set
            {
                _selectedPeriodLevel = value;
                var level = value == null ? null : new StringVariable(value.Name);
                if (IsPeriodLevel)
                    FirstPart.PeriodLevel = level;
                else if (IsCategoryLevel)
                    FirstPart.CategoryLevel = level;
                OnPropertyChanged();
            }
        }

        public bool IsPeriodLevel => FirstPart?.ChartType == BusinessChartPart.ChartTypes.WaterfallPeriodComparison;

        public bool IsCategoryLevel => FirstPart?.ChartType == BusinessChartPart.ChartTypes.WaterfallCategoryComparison;

        public bool HasBusinessChartLevel => IsPeriodLevel || IsCategoryLevel;

        public bool HasBusinessChartCompareAxis => IsBusinessChart && Report.Report.Axes[Axes.Rows].Dimensions.Any();

        #endregion

        #region validation

        public string ValuesError { get { return _valuesError; } private set { _valuesError = value; OnPropertyChanged(); } }
        public string XValueError { get { return _xValueError; } private set { _xValueError = value; OnPropertyChanged(); } }
        public string YValueError { get { return _yValueError; } private set { _yValueError = value; OnPropertyChanged(); } }
        public string ZValueError { get { return _zValueError; } private set { _zValueError = value; OnPropertyChanged(); } }
        public string CategoriesError { get { return _categoriesError; } private set { _categoriesError = value; OnPropertyChanged(); } }
        public string BusinessChartSeriesError { get { return _businessChartSeriesError; } private set { _businessChartSeriesError = value; OnPropertyChanged(); } }

        public void ClearErrors()
        {
            ValuesError = XValueError = YValueError = ZValueError = CategoriesError = BusinessChartSeriesError = null;
        }

        /// <summary>
        /// Validates the chart and shows each problem found next to the part it concerns.
        /// </summary>
        public bool ValidateChart()
        {
            var result = Chart.Validate();
            if (result.HasFlag(ValidationResults.NoCategoryHierarchy))
                CategoriesError = GetString("SmallMultipleNoCategoryHierarchy");
            if (result.HasFlag(ValidationResults.NoXYZHierarchy) || result.HasFlag(ValidationResults.NoMeasures))
                ValuesError = GetString("SmallMultipleNoMeasures");
            if (result.HasFlag(ValidationResults.InvalidXYZMembers)) {
                YValueError = GetString("SmallMultipleInvalidXYZMembers");
                if (Chart.IsXYChart) XValueError = YValueError;
                if (Chart.HasZValues) ZValueError = YValueError;
            }
            if (result.HasFlag(ValidationResults.NoBusinessChartLevel))
                CategoriesError = GetString("SmallMultipleNoBusinessChartLevel");
            if (result.HasFlag(ValidationResults.NoBusinessChartSeries))
                BusinessChartSeriesError = GetString("SmallMultipleNoBusinessChartSeries");
            return result == ValidationResults.OK;
        }

        #endregion

        /// <summary>
        /// Series the chart can no longer show are taken off its series axis.
        /// </summary>
        protected virtual void FixupUsedAxes()
        {
            if (!CanHaveSeries)
                Chart.SeriesAxis.Hierarchies = null;
        }

        public override void AcceptEdit()
        {
            FixupUsedAxes();
            base.AcceptEdit();
        }

        /// <summary>
        /// A part of the chart picked on the chart itself; views bound to the editor refresh.
        /// </summary>
        public void ObjectSelected(object selected) => OnPropertyChanged(nameof(SelectedHierarchy));

        /// <summary>
        /// A part of the chart changed on the chart itself, so every bound value is read again.
        /// </summary>
        public void ObjectUpdated(object changed) => OnPropertyChanged(null);
    }
}
