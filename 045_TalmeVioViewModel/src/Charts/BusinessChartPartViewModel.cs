/*
 * Exposes one business-chart part of a small-multiple chart to the editor: its series, the
 * category total member or range, the aggregate option, and the member properties that mark points
 * as total, subtotal or negated. Each setter writes straight into the wrapped BusinessChartPart
 * model and raises a change notification only when the value differs. The part view model builds
 * one BusinessChartSeriesViewModel per model series. Each of those builds one style view model per
 * keyed style and lets the positive and negative styles be swapped. Changes inside styles surface
 * as Styles on the series, and the part forwards series changes as Series, except a series'
 * SelectedStyle.
 */
using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.ComponentModel;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using TalmeVio.View;
using System.Windows;
using Charting = TalmeVio.Model.Charting;

namespace TalmeVio.ViewModel.Charts
{
    public class BusinessChartPartViewModel : ViewModelBase
    {
        public BusinessChartPart Part { get; private set; }
        SmallMultipleChart _smc;

        /// <summary>
        /// All setup beyond storing the chart and part runs only when BusinessPartVisibility holds.
        /// Otherwise Series, SelectedSeries, PickTotalMember, TotalRange and
        /// CategoryMemberProperties stay null, so bindings to them must tolerate null.
        /// </summary>
        public BusinessChartPartViewModel(ApplicationContext ctx, SmallMultipleChart chart, BusinessChartPart part)
            : base(ctx)
        {
            _smc = chart;
            this.Part = part;

            if (BusinessPartVisibility)
            {
                Series = new ObservableCollectionEx<BusinessChartSeriesViewModel>(Part.Series.Select(s => new BusinessChartSeriesViewModel(Context, _smc, this, s)));
                Series.ItemPropertyChanged += new EventHandler<PropertyChangedEventArgs>(Series_ItemPropertyChanged);

                // Starts with the first series selected, or null when the part has no series.
                SelectedSeries = this.Series.FirstOrDefault();

                this.PickTotalMember = new RelayCommand(OnPickTotalMember);
                this.TotalRange = new RangeViewModel(Context, Part.CategoryTotalMember, true, CategoryTotalRangeChanged, false);

                // Member properties are listed only for cube sources with a defined category axis.
                // Otherwise CategoryMemberProperties stays null and the Point* property pickers
                // read back as null.
                if (_smc.DataSourceType == DataSourceTypes.Cube)
                {
                    var conn = _smc.Report.Connection;

                    if (SmallMultipleChart.AxisDefined(_smc.CategoryAxis))
                    {
                        // Only the first hierarchy on the category axis supplies the properties.
                        var hier = _smc.CategoryAxis.Hierarchies[0];
                        var propsDict = DataEngine.GetMemberPropertiesByHierarchy(conn, hier, false, false);
                        var opts = new OlapNodeOptions(this.Settings.LanguageID);

                        // Each property is wrapped in a MemberPropertyNode built with the current
                        // language setting, so the list can be sorted by that node's caption
                        // before it becomes view models.
                        this.CategoryMemberProperties = propsDict
                            .Select(prop => new { prop, node = new MemberPropertyNode(this.DataEngine, conn, prop, opts) })
                            .OrderBy(a => a.node.Caption)
                            .Select(a => new OlapNodeViewModel(Context, a.node, null)).ToList();
                    }
                }
            }
        }

        /// <summary>
        /// Forwards any other property change of a series view model as a change of Series, so
        /// bindings that read through the collection refresh.
        /// </summary>
        void Series_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedStyle")
                return; // don't want to update everthing when this lot changes
            OnPropertyChanged("Series");
        }


        /// <summary>
        /// True only for a non-null part on a chart whose custom type is Business. The constructor
        /// checks it once, so a later change of chart type does not build the series.
        /// </summary>
        public bool BusinessPartVisibility => !(Part is null) && _smc.CustomChartType == SmallMultipleChart.CustomChartTypes.Business;
        

        #region Series Stuff

        public ObservableCollectionEx<BusinessChartSeriesViewModel> Series { get; private set; }

        #region SelectedSeries

        BusinessChartSeriesViewModel _selectedSeries;

        /// <summary>
        /// the currently selected Series in the BusinessChart
        /// </summary>
        public BusinessChartSeriesViewModel SelectedSeries
        {
            get { return _selectedSeries; }
            set
            {
                if (value != this.SelectedSeries)
                {
                    _selectedSeries = value;
                    OnPropertyChanged("SelectedSeries");
                }
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Reads false when there is no part; the setter writes to Part directly.
        /// </summary>
        public bool ReduceSetsInAggregates
        {
            get { return Part?.ReduceSetsInAggregates ?? false; }
            set
            {
                if (value != this.ReduceSetsInAggregates)
                {
                    this.Part.ReduceSetsInAggregates = value;
                    OnPropertyChanged("ReduceSetsInAggregates");
                }
            }
        }

        #region Category MDX
        /// <summary>
        /// The setter always stores a plain StringVariable, so it replaces a range-based total set
        /// through TotalRange. It does not raise CategoryTotalMemberCaption; callers raise that
        /// themselves.
        /// </summary>
        public string CategoryTotalMember
        {
            get { return Part?.CategoryTotalMember?.Value; }
            set
            {
                if (value != this.CategoryTotalMember)
                {
                    this.Part.CategoryTotalMember = new StringVariable(value);
                    OnPropertyChanged("CategoryTotalMember");
                }
            }
        }

        /// <summary>
        /// Resolves display text for the total. It returns null for non-cube sources or when no
        /// total is set, and the cell address for a RangeVariable. Otherwise it returns the
        /// member's MEMBER_CAPTION from the cube.
        /// </summary>
        public string CategoryTotalMemberCaption
        {
            get
            {
                if (_smc.DataSourceType != DataSourceTypes.Cube)
                    return null;

                var conn = _smc.Report.Connection;

                if (Part?.CategoryTotalMember == null)
                    return null;

                if (Part.CategoryTotalMember is RangeVariable)
                    return (Part.CategoryTotalMember as RangeVariable).Range.GetAddress();

                if (Part.CategoryTotalMember.Value != null)
                    try
                    {
                        // Any lookup failure is swallowed, and the raw stored value below is shown
                        // instead.
                        return DataEngine.GetMemberProp(conn, Part.CategoryTotalMember.Value, "MEMBER_CAPTION");
                    }
                    catch 
                    {
                    }

                return Part.CategoryTotalMember.Value;
            }
        }

        public ICommand PickTotalMember { get; private set; }

        /// <summary>
        /// Opens the single-member picker scoped to the category split's hierarchy. That is the
        /// hierarchy owning CategoryLevel when a level is set, or else CategoryHierarchy.
        /// </summary>
        private void OnPickTotalMember(object o)
        {
            var conn = _smc.Report.Connection;
            var l = Part.CategoryLevel?.Value;
            string splitHier;
            // For a level, the cube is asked for its HIERARCHY_UNIQUE_NAME, so the picker is given
            // a hierarchy name in both branches.
            if (!l.IsNullOrEmpty()) splitHier = DataEngine.GetLevelProp(conn, l, "HIERARCHY_UNIQUE_NAME");
            else splitHier = Part.CategoryHierarchy?.Value;

            FormExtensions.ShowDialog<IMemberSinglePicker>(
                (IMemberSinglePicker f) => {
                    f.SetOlapContext(conn, splitHier);
                },
                (IMemberSinglePicker f) =>
                {
                    this.CategoryTotalMember = f.UniqueName;
                    this.OnPropertyChanged("CategoryTotalMemberCaption");
                });
        }
        #endregion

        #region TotalRange

        RangeViewModel _totalRange;

        public RangeViewModel TotalRange
        {
            get { return _totalRange; }
            set
            {
                if (value != this.TotalRange)
                {
                    _totalRange = value;
                    OnPropertyChanged("TotalRange");
                }
            }
        }

        /// <summary>
        /// Callback from TotalRange. Only a StringRangeVariable is stored, and it is stored as is
        /// rather than rewrapped; any other IVariable is ignored. Only the caption change is
        /// raised, not CategoryTotalMember.
        /// </summary>
        void CategoryTotalRangeChanged(IVariable v)
        {
            if (v is StringRangeVariable)
            {
                Part.CategoryTotalMember = (StringRangeVariable)v;
                OnPropertyChanged("CategoryTotalMemberCaption");
            }
        }

        #endregion

        #region IsTotal & IsSubTotal Properties
        /// <summary>
        /// Null unless the constructor loaded properties for a cube category axis.
        /// </summary>
        public List<OlapNodeViewModel> CategoryMemberProperties { get; private set; }

        /// <summary>
        /// Maps a stored property name back to its view model by Name. It returns null when the
        /// list is not loaded or no entry matches, so a stored name missing from the cube reads as
        /// no selection.
        /// </summary>
        private OlapNodeViewModel GetPropFor(IVariable<string> name)
        {
            if (CategoryMemberProperties == null)
                return null;

            return CategoryMemberProperties.FirstOrDefault(x => x.Name == name?.Value);
        }

        /// <summary>
        /// The setter stores only value.Name, and the getter looks it up again through GetPropFor.
        /// </summary>
        public OlapNodeViewModel PointIsTotalPropertyName
        {
            get { return GetPropFor(Part?.PointIsTotalPropertyName); }
            set
            {
                if (value != this.PointIsTotalPropertyName)
                {
                    this.Part.PointIsTotalPropertyName = new StringVariable(value.Name);
                    OnPropertyChanged("PointIsTotalPropertyName");
                }
            }
        }

        public string PointIsTotalPropertyValue
        {
            get { return Part?.PointIsTotalPropertyValue?.Value; }
            set
            {
                if (value != this.PointIsTotalPropertyValue)
                {
                    // An empty or null value clears the stored variable instead of storing an
                    // empty string.
                    this.Part.PointIsTotalPropertyValue = value.IsNullOrEmpty() ? null : new StringVariable(value);
                    OnPropertyChanged("PointIsTotalPropertyValue");
                }
            }
        }

        public OlapNodeViewModel PointIsSubtotalPropertyName
        {
            get { return GetPropFor(Part?.PointIsSubtotalPropertyName); }
            set
            {
                if (value != this.PointIsSubtotalPropertyName)
                {
                    this.Part.PointIsSubtotalPropertyName = new StringVariable(value.Name);
                    OnPropertyChanged("PointIsSubtotalPropertyName");
                }
            }
        }

        public string PointIsSubtotalPropertyValue
        {
            get { return Part?.PointIsSubtotalPropertyValue?.Value; }
            set
            {
                if (value != this.PointIsSubtotalPropertyValue)
                {
                    // Same clearing rule as PointIsTotalPropertyValue.
                    this.Part.PointIsSubtotalPropertyValue = value.IsNullOrEmpty() ? null : new StringVariable(value);
                    OnPropertyChanged("PointIsSubtotalPropertyValue");
                }
            }
        }

        public OlapNodeViewModel PointNegatePropertyName
        {
            get { return GetPropFor(Part?.PointNegatePropertyName); }
            set
            {
                if (value != this.PointNegatePropertyName)
                {
                    this.Part.PointNegatePropertyName = new StringVariable(value.Name);
                    OnPropertyChanged("PointNegatePropertyName");
                }
            }
        }

        public string PointNegatePropertyValue
        {
            get { return Part?.PointNegatePropertyValue?.Value; }
            set
            {
                if (value != this.PointNegatePropertyValue)
                {
                    // Same clearing rule as PointIsTotalPropertyValue.
                    this.Part.PointNegatePropertyValue = value.IsNullOrEmpty() ? null : new StringVariable(value);
                    OnPropertyChanged("PointNegatePropertyValue");
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Wraps one BusinessChartSeries as a list item captioned with the series caption. It decides
    /// which display types the series may switch between and holds one editable style per keyed
    /// style entry.
    /// </summary>
    public class BusinessChartSeriesViewModel : ListItemViewModel<BusinessChartSeries>
    {
        public BusinessChartSeries Series => Value;

        SmallMultipleChart _chart;
        BusinessChartPartViewModel _part;

        public BusinessChartSeriesViewModel(ApplicationContext ctx, SmallMultipleChart chart, BusinessChartPartViewModel part, BusinessChartSeries ser)
            : base(ctx, ser.Caption, ser)
        {
            _chart = chart;
            _part = part;

            // The allowable types always include the current one. A Standard series gains
            // Waterfall only inside a ClusteredBar part, and a Waterfall series gains Standard.
            // Example: Standard in a ClusteredBar part gives [Standard, Waterfall], so
            // CanChangeTypeEx is true; Standard in any other part type gives one entry and false.
            List<Charting.SeriesChartTypeEx> list = new List<Charting.SeriesChartTypeEx>();
            list.Add(this.Series.ChartTypeEx);
            if (Series.ChartTypeEx == Charting.SeriesChartTypeEx.Standard)
            {
                if (part.Part.ChartType == BusinessChartPart.ChartTypes.ClusteredBar)
                    list.Add(Charting.SeriesChartTypeEx.Waterfall);
            }
            else if (Series.ChartTypeEx == Charting.SeriesChartTypeEx.Waterfall)
            {
                list.Add(Charting.SeriesChartTypeEx.Standard);
            }
            // Sorting by enum value keeps the list order the same whichever type is current.
            list.Sort();
            // Captions come from resource keys built from the enum name, for example
            // BusinessChartDisplayType_Waterfall.
            this.AllowableTypeExs = list.Select(t => new ListItemViewModel<Charting.SeriesChartTypeEx>(Context, GetString("BusinessChartDisplayType_" + t.ToString()), t)).ToList();

            CreateStyles();

            SwapPositiveAndNegative = new RelayCommand(SwapPositiveAndNegativeExec);
        }

        /// <summary>
        /// Rebuilds the style view models from Series.Styles. It runs again after a swap because
        /// the old view models still wrap the previous templates.
        /// </summary>
        void CreateStyles()
        {
            // Unhooks the old collection first, so its items stop raising Styles notifications on
            // this view model.
            if (Styles != null)
                Styles.ItemPropertyChanged -= new EventHandler<PropertyChangedEventArgs>(Styles_ItemPropertyChanged);

            // Only the positive and negative entries are swappable, and chart type changes are
            // disabled on every style here.
            Styles = new ObservableCollectionEx<CustomSeriesTemplateViewModel>(Series.Styles.Select(s => new CustomSeriesTemplateViewModel(Context, GetString("BusinessChartStyle_" + s.Key), _part, this, s.Value)
                {
                    CanChangeChartType = false,
                    CanChangeChartTypeEx = false,
                    IsSwapable = s.Key == "positive" || s.Key == "negative",
                    Style = s.Key
                }));


            Styles.ItemPropertyChanged += new EventHandler<PropertyChangedEventArgs>(Styles_ItemPropertyChanged);

            // Selects the first style, or null when the series has no styles.
            SelectedStyle = Styles.FirstOrDefault();
        }

        /// <summary>
        /// Style item changes surface as Styles here, and the part view model in turn forwards them
        /// as Series.
        /// </summary>
        void Styles_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("Styles");
        }
        
        public bool CanChangeTypeEx => this.AllowableTypeExs.Count > 1;
        public bool CanSwapStyles
        {
            get
            {
                // True when more than one style is keyed positive or negative.
                return Styles.Where(s => s.IsSwapable).Count() > 1;
            }
        }
        public ICommand SwapPositiveAndNegative { get; private set; }
        /// <summary>
        /// Swaps the positive and negative templates in the model, rebuilds the style view models,
        /// then restores the previous selection by Name. If that name is gone, the first style
        /// chosen by CreateStyles stays selected.
        /// </summary>
        private void SwapPositiveAndNegativeExec(object o)
        {
            var selName = SelectedStyle?.Name;

            var neg = Series.Styles["negative"];
            Series.Styles["negative"] = Series.Styles["positive"];
            Series.Styles["positive"] = neg;

            CreateStyles();

            // re-select style
            var toSel = this.Styles.FirstOrDefault(s => s.Name == selName);
            if (toSel != null)
                SelectedStyle = toSel;

            // Raising with a null property name tells bindings that every property of the selected
            // style changed.
            SelectedStyle?.OnPropertyChanged(null);
        }

        public List<ListItemViewModel<Charting.SeriesChartTypeEx>> AllowableTypeExs { get; private set; }

        public Charting.SeriesChartTypeEx TypeEx
        {
            get { return this.Series.ChartTypeEx; }
            set
            {
                if (value != TypeEx)
                {
                    this.Series.ChartTypeEx = value;
                    OnPropertyChanged("TypeEx");
                }
            }
        }

        /// <summary>
        /// Finds the allowable entry matching the model's current type. The list always contains
        /// the type the series had at construction.
        /// </summary>
        public ListItemViewModel<Charting.SeriesChartTypeEx> TypeExVM
        {
            get { return this.AllowableTypeExs.Find(i => i.Value == this.Series.ChartTypeEx); }
            set { this.TypeEx = value.Value; }
        }

        public ObservableCollectionEx<CustomSeriesTemplateViewModel> Styles { get; private set; }

        #region SelectedStyle

        CustomSeriesTemplateViewModel _selectedStyle;

        /// <summary>
        /// the currently selected style of the series
        /// </summary>
        public CustomSeriesTemplateViewModel SelectedStyle
        {
            get { return _selectedStyle; }
            set
            {
                if (value != this.SelectedStyle)
                {
                    _selectedStyle = value;
                    OnPropertyChanged("SelectedStyle");
                }
            }
        }
        #endregion
    }
}
