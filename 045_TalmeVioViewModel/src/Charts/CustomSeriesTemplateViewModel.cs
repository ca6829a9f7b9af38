using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.Borders;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.ViewModel.Charts
{
    /// <summary>
    /// Charting: ViewModel for a SeriesTemplate object. This is used to model all attributes that a part or series can have.
    /// </summary>
    public class CustomSeriesTemplateViewModel : ListItemViewModel<TalmeVio.Model.Charting.CustomSeriesTemplate>
    {
        /// <summary>
        /// Set only by the first constructor; in dialog mode it stays null, which makes Part null
        /// and every part-based flag false.
        /// </summary>
        public BusinessChartPartViewModel PartVm
        {
            get;
            private set;
        }
        public BusinessChartSeriesViewModel SeriesVm
        {
            get;
            private set;
        }
        /// <summary>
        /// Null-propagating, so this is null whenever there is no part view model; part-based
        /// getters test for that before reading ChartType.
        /// </summary>
        public BusinessChartPart Part
        {
            get { return PartVm?.Part; }
        }
        public BusinessChartSeries Series
        {
            get { return SeriesVm?.Series; }
        }

        /// <summary>
        /// The wrapped list item; every Override/value pair below reads and writes its nullable
        /// members directly.
        /// </summary>
        public CustomSeriesTemplate Template
        {
            get { return Value; }
        }

        /// <summary>
        /// Set only by the dialog constructor; FillColorOptionsVisible and MarkerOptionsVisible
        /// read its Y-axis series template once they have checked it is not null.
        /// </summary>
        public TalmeVio.Model.SmallMultipleChart Chart
        {
            get;
            private set;
        }

        /// <summary>
        /// The dialog's customised tuple; ApplyToSelf reads and writes its ApplyTo, and reads false
        /// while this is null.
        /// </summary>
        public SmallMultipleChart.CustomisedTuple Tuple
        {
            get;
            private set;
        }

        /// <summary>
        /// IbcsType hides the label options and makes IsDataPoint true.
        /// </summary>
        public SmallMultipleChart.CustomisedTuple.Types Type
        {
            get;
            private set;
        }

#region Construction & Destruction
        /// <summary>
        /// Both part and series must be non-null here, because the body subscribes to the series
        /// view model and reads Part.FirstForecastMember straight away.
        /// </summary>
        public CustomSeriesTemplateViewModel(ApplicationContext ctx, string name, BusinessChartPartViewModel part, BusinessChartSeriesViewModel series, TalmeVio.Model.Charting.CustomSeriesTemplate template)
            : base(ctx, name, template, null) // null - no help topic as this 'Application Wide Help' (see 14665)
        {
            PartVm = part;
            SeriesVm = series;
            // Lets a TypeEx change made on the series itself refresh the computed flags, the same
            // way a change through ChartTypeEx does.
            SeriesVm.PropertyChanged += Series_PropertyChanged;

            // Wraps the part's current first forecast member for editing; edits come back through
            // FirstForecastMemberChanged, which writes them to the part.
            FirstForecastMemberVariable = new StringRangeViewModel(Context, Part.FirstForecastMember, true, FirstForecastMemberChanged, false);
        }

        /// <summary>
        /// ctor for use in dialog
        /// </summary>
        public CustomSeriesTemplateViewModel(ApplicationContext ctx, string name, 
            SmallMultipleChart chart, TalmeVio.Model.Charting.CustomSeriesTemplate template, SmallMultipleChart.CustomisedTuple ct, SmallMultipleChart.CustomisedTuple.Types type)
            : base(ctx, name, template, null) // null - no help topic as this 'Application Wide Help' (see 14665)
        {
            // Dialog mode: PartVm, SeriesVm and FirstForecastMemberVariable stay null, so
            // series-backed getters return their fallbacks.
            Chart = chart;
            Type = type;
            Tuple = ct;
        }

        internal void Series_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the extended type changes which flags apply; all other property names are
            // ignored.
            if (e.PropertyName == "TypeEx")
            {
                ChartTypeExChanged();
            }
        }
#endregion

#region Properties
        private bool _canChangeChartType;
        /// <summary>
        /// Set by the owner of this view model; it notifies only when the value actually changes,
        /// so assigning the same value again stays silent.
        /// </summary>
        public bool CanChangeChartType
        {
            get
            {
                return _canChangeChartType;
            }
            set
            {
                if (value != CanChangeChartType)
                {
                    _canChangeChartType = value;

                    OnPropertyChanged("CanChangeChartType");
                }
            }
        }

        /// <summary>
        /// Tests the part's chart type, unlike IsVarianceBarSeries, which tests the bound series.
        /// </summary>
        public bool IsVarianceBarChart
        {
            get { return Part != null && Part.ChartType == BusinessChartPart.ChartTypes.ValueAndVarianceBar; }
        }

        public bool HasCustomSeriesProperties
        {
            // Mixes series-level tests (variance bar, waterfall, lolliplot) with part-level ones
            // (overlapping bars, forecast); in dialog mode Part and Series are null, so this is
            // false.
            get { return IsVarianceBarSeries || IsWaterfallSeries || IsOverlappingBars || IsLolliplot || IsForecast; }
        }

        public string CustomSeriesPropertiesHeader
        {
            get
            {
                // Branch order picks the header when several tests hold: a waterfall series inside
                // an overlapping-bars part gets WaterfallOptions, for example. The first test
                // checks the part's chart type, not the series; smOptions is the fallback.
                if (IsVarianceBarChart)
                {
                    return TextResources.GetString("VarianceBarOptions");
                }
                else if (IsWaterfallSeries)
                {
                    return TextResources.GetString("WaterfallOptions");
                }
                else if (IsOverlappingBars)
                {
                    return TextResources.GetString("BusinessScenarioChartOptions");
                }
                else if (IsLolliplot)
                {
                    return TextResources.GetString("LolliplotOptions");
                }
                else if (IsForecast)
                {
                    return TextResources.GetString("ForecastChartOptions");
                }
                else
                {
                    return TextResources.GetString("smOptions");
                }
            }
        }

        public bool IsVarianceBarSeries
        {
            get { return Series != null && Series.ChartTypeEx == SeriesChartTypeEx.VarianceBar; }
        }

        public bool IsWaterfallSeries
        {
            get { return Series != null && Series.ChartTypeEx == SeriesChartTypeEx.Waterfall; }
        }

        public bool IsStandardWaterfall
        {
            // The && short-circuit means Part is read only when the series is a waterfall series.
            get { return IsWaterfallSeries && Part.ChartType == BusinessChartPart.ChartTypes.Waterfall; }
        }

        public bool IsOverlappingBars
        {
            get { return Part != null && Part.ChartType == BusinessChartPart.ChartTypes.ValueComparisonOverlappingBars; }
        }

        public bool IsLolliplot
        {
            get { return Series != null && Series.ChartTypeEx == SeriesChartTypeEx.Lolliplot; }
        }

        public bool IsForecast
        {
            get { return Part != null && Part.ChartType == BusinessChartPart.ChartTypes.ValueAndForecast; }
        }

        public double BarWidth
        {
            get
            {
                double result;
                // A missing series or text that won't parse gives 0.5. The invariant culture makes
                // "0.75" round-trip whatever the UI locale.
                if (Series == null || !Double.TryParse(Series.CustomAttributes["BarWidth"], NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                {
                    result = 0.5;
                }
                return result;
            }
            set
            {
                // Raises no notification itself; BarWidthPercent raises its own after writing
                // through here.
                Series.CustomAttributes["BarWidth"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Percentage view of BarWidth for the UI, e.g. 0.333 reads as 33 and the default 0.5 reads
        /// as 50.
        /// </summary>
        public int BarWidthPercent
        {
            get
            {
                // The value is rounded to the nearest whole percent.
                return (int)Math.Round(BarWidth * 100);
            }
            set
            {
                // Dividing by 100.0 keeps the fraction, so 75 stores "0.75"; an integer division
                // would store 0.
                BarWidth = value / 100.0;
                OnPropertyChanged("BarWidthPercent");
            }
        }

        public double BarArrowLength 
        {
            get 
            {
                double retval;
                // Falls back to 0.0 when there is no series or the stored text won't parse as a
                // number.
                if (Series == null || !Double.TryParse(Series.CustomAttributes["BarArrowLength"], NumberStyles.Any, CultureInfo.InvariantCulture, out retval))
                {
                    retval = 0.0;
                }
                return retval;
            }
            set 
            { 
                Series.CustomAttributes["BarArrowLength"] = value.ToString(CultureInfo.InvariantCulture);
                OnPropertyChanged("BarArrowLength");
            }
        }

        /// <summary>
        /// The fixed choices offered for BarAlign; a new sequence is yielded on each enumeration.
        /// </summary>
        public IEnumerable<string> Alignments
        {
            get
            {
                yield return "Start";
                yield return "Center";
                yield return "End";
            }
        }

        public string BarAlign 
        { 
            get 
            {
                string result = Series?.CustomAttributes["BarAlign"];
                // A null series or a null/empty attribute reads as "End", the last of the
                // Alignments choices.
                if (Series == null || Series.CustomAttributes["BarAlign"].IsNullOrEmpty())
                {
                    result = "End";
                }
                return result;
            }
            set 
            { 
                Series.CustomAttributes["BarAlign"] = value;
                OnPropertyChanged("BarAlign");
            }
        }

        public bool AutoTotalAfter
        {
            get
            {
                string val;
                // A missing key reads as false; a stored value counts as true only if
                // SerialisableObject.IsTrue accepts it.
                return Series != null && Series.CustomAttributes.TryGetValue("AutoTotalAfter", out val) && SerialisableObject.IsTrue(val);
            }
            set
            {
                // Compares against the current reading, so writing an unchanged value neither
                // touches the attributes nor notifies.
                if (value != AutoTotalAfter)
                {
                    Series.CustomAttributes["AutoTotalAfter"] = SerialisableObject.BoolToString(value);
                    OnPropertyChanged("AutoTotalAfter");
                }
            }
        }

        public string AutoTotalAfterCaption
        {
            get
            {
                if(Series == null)
                {
                    return null;
                }
                else
                {
                    string val;
                    // TryGetValue leaves val null when the key is absent, so a missing caption
                    // reads as null.
                    Series.CustomAttributes.TryGetValue("AutoTotalAfterCaption", out val);
                    return val;
                }
            }
            set
            {
                // Any differing value is stored, null included, as an entry under this key.
                if (value != AutoTotalAfterCaption)
                {
                    Series.CustomAttributes["AutoTotalAfterCaption"] = value;
                    OnPropertyChanged("AutoTotalAfterCaption");
                }
            }
        }

        public bool AutoDeltaAfter
        {
            get
            {
                string val;
                // Same rules as AutoTotalAfter: a missing series or key reads as false.
                return Series != null && Series.CustomAttributes.TryGetValue("AutoDeltaAfter", out val) && SerialisableObject.IsTrue(val);
            }
            set
            {
                if (value != AutoDeltaAfter)
                {
                    Series.CustomAttributes["AutoDeltaAfter"] = SerialisableObject.BoolToString(value);
                    OnPropertyChanged("AutoDeltaAfter");
                }
            }
        }

        public string AutoDeltaAfterCaption
        {
            get
            {
                if (Series == null)
                {
                    return null;
                }
                else
                {
                    string val;
                    Series.CustomAttributes.TryGetValue("AutoDeltaAfterCaption", out val);
                    return val;
                }
            }
            set
            {
                if (value != AutoDeltaAfterCaption)
                {
                    Series.CustomAttributes["AutoDeltaAfterCaption"] = value;
                    OnPropertyChanged("AutoDeltaAfterCaption");
                }
            }
        }

        public int OverlapOffset
        {
            get
            {
                int result;
                // Falls back to 0 when there is no series or the stored text isn't an integer.
                if (Series == null || !int.TryParse(Series.CustomAttributes["OverlapOffset"], NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                {
                    result = 0;
                }
                return result;
            }
            set
            {
                Series.CustomAttributes["OverlapOffset"] = value.ToString(CultureInfo.InvariantCulture);
                OnPropertyChanged("OverlapOffset");
            }
        }

        public bool ChartTypeOverride
        {
            // Pattern for each Override below: true seeds a starting value (Column here) and false
            // clears it to null. Both names are notified because the value reading changes too.
            get { return Template.ChartType != null; }
            set
            {
                if (value != ChartTypeOverride)
                {
                    Template.ChartType = value ? SeriesChartType.Column : (SeriesChartType?)null;
                    OnPropertyChanged("ChartTypeOverride");
                    OnPropertyChanged("ChartType");
                }
            }
        }

        public TalmeVio.Model.Charting.SeriesChartType ChartType
        {
            // Without an override this returns the enum's default value, not an inherited chart
            // type.
            get { return Template.ChartType.GetValueOrDefault(); }
            set
            {
                if (value != ChartType)
                {
                    // Assigning a value also makes the override true, hence the second
                    // notification.
                    Template.ChartType = value;
                    OnPropertyChanged("ChartType");
                    OnPropertyChanged("ChartTypeOverride");
                }
            }
        }

        private bool _canChangeChartTypeEx;
        public bool CanChangeChartTypeEx
        {
            get
            {
                return _canChangeChartTypeEx;
            }
            set
            {
                if (value != CanChangeChartTypeEx)
                {
                    _canChangeChartTypeEx = value;

                    OnPropertyChanged("CanChangeChartTypeEx");
                }
            }
        }

        /// <summary>
        /// False when there is no series view model, as in dialog mode; otherwise defers to the
        /// series view model.
        /// </summary>
        public bool CanChangeBusinessChartType
        {
            get { return SeriesVm != null && SeriesVm.CanChangeTypeEx; }
        }

        public bool ChartTypeExOverride
        {
            get { return Template.ChartTypeEx != null; }
            set
            {
                if (value != ChartTypeExOverride)
                {
                    // Seeds Standard when the override is turned on.
                    Template.ChartTypeEx = value ? TalmeVio.Model.Charting.SeriesChartTypeEx.Standard : (SeriesChartTypeEx?)null;
                    OnPropertyChanged("ChartTypeExOverride");
                    OnPropertyChanged("ChartTypeEx");
                }
            }
        }

        public TalmeVio.Model.Charting.SeriesChartTypeEx ChartTypeEx
        {
            get { return Template.ChartTypeEx.GetValueOrDefault(); }
            set
            {
                if (value != ChartTypeEx)
                {
                    Template.ChartTypeEx = value;
                    OnPropertyChanged("ChartTypeEx");
                    // Raised between the two notifications so that flag bindings re-read once the
                    // template holds the new extended type.
                    ChartTypeExChanged();
                    OnPropertyChanged("ChartTypeExOverride");
                }
            }
        }

        /// <summary>
        /// The flags are computed on read, not stored, so bindings must be told to re-read them.
        /// This runs both for a template ChartTypeEx change and for a TypeEx change on the series.
        /// HasCustomSeriesProperties combines the others, so it is raised last.
        /// </summary>
        private void ChartTypeExChanged()
        {
            OnPropertyChanged("IsVarianceBarSeries");
            OnPropertyChanged("IsWaterfallSeries");
            OnPropertyChanged("IsOverlappingBars");
            OnPropertyChanged("IsLolliplot");
            OnPropertyChanged("IsForecast");

            OnPropertyChanged("HasCustomSeriesProperties");
        }

        /// <summary>
        /// Starting colour seeded when Color, BorderColor or MarkerColor is turned on.
        /// </summary>
        public Color DefaultColor { get { return Color.Black; } }

        public bool ColorOverride
        {
            get { return Template.Color != null; }
            set
            {
                if (value != ColorOverride)
                {
                    Template.Color = value ? DefaultColor : (Color?)null;
                    OnPropertyChanged("ColorOverride");
                    OnPropertyChanged("Color");
                }
            }
        }

        public Color Color
        {
            get { return Template.Color.GetValueOrDefault(); }
            set
            {
                if (value != Color)
                {
                    // Captures the override state before writing, so ColorOverride is notified
                    // only when this write switched it on. For example, Template.Color null plus a
                    // pick of Red means or is false and now true, so both names fire. The same
                    // capture pattern is used by each value setter below.
                    var or = ColorOverride;
                    Template.Color = value;

                    OnPropertyChanged("Color");

                    if (ColorOverride != or) { OnPropertyChanged("ColorOverride"); }
                }
            }
        }

        public bool BorderColorOverride
        {
            get { return Template.BorderColor != null; }
            set
            {
                if (value != BorderColorOverride)
                {
                    Template.BorderColor = value ? DefaultColor : (Color?)null;
                    OnPropertyChanged("BorderColorOverride");
                    OnPropertyChanged("BorderColor");
                }
            }
        }

        public Color BorderColor
        {
            get { return Template.BorderColor.GetValueOrDefault(); }
            set
            {
                if (value != BorderColor)
                {
                    var or = BorderColorOverride;
                    Template.BorderColor = value;

                    OnPropertyChanged("BorderColor");

                    if (BorderColorOverride != or) { OnPropertyChanged("BorderColorOverride"); }
                }
            }
        }

        public bool MarkerColorOverride
        {
            get { return Template.MarkerColor != null; }
            set
            {
                if (value != MarkerColorOverride)
                {
                    Template.MarkerColor = value ? DefaultColor : (Color?)null;
                    OnPropertyChanged("MarkerColorOverride");
                    OnPropertyChanged("MarkerColor");
                }
            }
        }

        public Color MarkerColor
        {
            get { return Template.MarkerColor.GetValueOrDefault(); }
            set
            {
                if (value != MarkerColor)
                {
                    var or = MarkerColorOverride;
                    Template.MarkerColor = value;

                    OnPropertyChanged("MarkerColor");

                    if (MarkerColorOverride != or) { OnPropertyChanged("MarkerColorOverride"); }
                }
            }
        }

        public bool BorderStyleOverride
        {
            get { return Template.BorderStyle != null; }
            set
            {
                if (value != BorderStyleOverride)
                {
                    Template.BorderStyle = value ? BorderStyles.Solid : (BorderStyles?)null;
                    OnPropertyChanged("BorderStyleOverride");
                    OnPropertyChanged("BorderStyle");
                }
            }
        }

        public BorderStyles BorderStyle
        {
            get { return Template.BorderStyle.GetValueOrDefault(); }
            set
            {
                if (value != BorderStyle)
                {
                    var or = BorderStyleOverride;
                    Template.BorderStyle = value;

                    OnPropertyChanged("BorderStyle");

                    if (BorderStyleOverride != or) { OnPropertyChanged("BorderStyleOverride"); }
                }
            }
        }

        public bool BorderWidthOverride
        {
            get { return Template.BorderWidth != null; }
            set
            {
                if (value != BorderWidthOverride)
                {
                    // Seeds a width of 1 when the override is turned on.
                    Template.BorderWidth = value ? 1 : (int?)null;
                    OnPropertyChanged("BorderWidthOverride");
                    OnPropertyChanged("BorderWidth");
                }
            }
        }

        public int BorderWidth
        {
            get { return Template.BorderWidth.GetValueOrDefault(); }
            set
            {
                if (value != BorderWidth)
                {
                    var or = BorderWidthOverride;
                    Template.BorderWidth = value;

                    OnPropertyChanged("BorderWidth");

                    if (BorderWidthOverride != or) { OnPropertyChanged("BorderWidthOverride"); }
                }
            }
        }

        public bool MarkerStyleOverride
        {
            get { return Template.MarkerStyle != null; }
            set
            {
                if (value != MarkerStyleOverride)
                {
                    // Seeds Circle when the override is turned on.
                    Template.MarkerStyle = value ? MarkerStyle.Circle : (MarkerStyle?)null;
                    OnPropertyChanged("MarkerStyleOverride");
                    OnPropertyChanged("MarkerStyle");
                }
            }
        }

        public MarkerStyle MarkerStyle
        {
            get { return Template.MarkerStyle.GetValueOrDefault(); }
            set
            {
                if (value != MarkerStyle)
                {
                    bool or = MarkerStyleOverride;
                    Template.MarkerStyle = value;

                    OnPropertyChanged("MarkerStyle");

                    if (MarkerStyleOverride != or) { OnPropertyChanged("MarkerStyleOverride"); }
                }
            }
        }

        public bool MarkerSizeOverride
        {
            get { return Template.MarkerSize != null; }
            set
            {
                if (value != MarkerSizeOverride)
                {
                    // Seeds a size of 5 when the override is turned on.
                    Template.MarkerSize = value ? 5 : (int?)null;
                    OnPropertyChanged("MarkerSizeOverride");
                    OnPropertyChanged("MarkerSize");
                }
            }
        }

        public int MarkerSize
        {
            get { return Template.MarkerSize.GetValueOrDefault(); }
            set
            {
                if (value != MarkerSize)
                {
                    var or = MarkerSizeOverride;
                    Template.MarkerSize = value;

                    OnPropertyChanged("MarkerSize");

                    if (MarkerSizeOverride != or) { OnPropertyChanged("MarkerSizeOverride"); }
                }
            }
        }

        public bool MarkerBorderColorOverride
        {
            get { return Template.MarkerBorderColor != null; }
            set
            {
                if (value != MarkerBorderColorOverride)
                {
                    // Seeds black, the same as DefaultColor, when the override is turned on.
                    Template.MarkerBorderColor = value ? Color.Black : (Color?)null;
                    OnPropertyChanged("MarkerBorderColorOverride");
                    OnPropertyChanged("MarkerBorderColor");
                }
            }
        }

        public Color MarkerBorderColor
        {
            get { return Template.MarkerBorderColor.GetValueOrDefault(); }
            set
            {
                if (value != MarkerBorderColor)
                {
                    var or = MarkerBorderColorOverride;
                    Template.MarkerBorderColor = value;

                    OnPropertyChanged("MarkerBorderColor");

                    if (MarkerBorderColorOverride != or) { OnPropertyChanged("MarkerBorderColorOverride"); }
                }
            }
        }

        public bool MarkerBorderWidthOverride
        {
            get { return Template.MarkerBorderWidth != null; }
            set
            {
                if (value != MarkerBorderWidthOverride)
                {
                    // Seeds a width of 1 when the override is turned on.
                    Template.MarkerBorderWidth = value ? 1 : (int?)null;
                    OnPropertyChanged("MarkerBorderWidthOverride");
                    OnPropertyChanged("MarkerBorderWidth");
                }
            }
        }

        public int MarkerBorderWidth
        {
            get { return Template.MarkerBorderWidth.GetValueOrDefault(); }
            set
            {
                if (value != MarkerBorderWidth)
                {
                    var or = MarkerBorderWidthOverride;
                    Template.MarkerBorderWidth = value;

                    OnPropertyChanged("MarkerBorderWidth");

                    if (MarkerBorderWidthOverride != or) { OnPropertyChanged("MarkerBorderWidthOverride"); }
                }
            }
        }

        public bool FillPatternOverride
        {
            get { return Template.FillPattern != null; }
            set
            {
                if (value != FillPatternOverride)
                {
                    // Seeds CircleHatch when the override is turned on.
                    Template.FillPattern = value ? FillPatterns.CircleHatch : (FillPatterns?)null;
                    OnPropertyChanged("FillPatternOverride");
                    OnPropertyChanged("FillPattern");
                }
            }
        }

        public FillPatterns FillPattern
        {
            get { return Template.FillPattern.GetValueOrDefault(); }
            set
            {
                if (value != FillPattern)
                {
                    var or = FillPatternOverride;
                    Template.FillPattern = value;

                    OnPropertyChanged("FillPattern");

                    if (FillPatternOverride != or) { OnPropertyChanged("FillPatternOverride"); }
                }
            }
        }

        public bool DataLabelPositionNextToVariance
        {
            get
            {
                // Reads the part's first variance-bar series, not this view model's Series; the
                // option counts as on only when that series holds the next-to-variance position.
                var series = Part?.Series.FirstOrDefault(s => s.ChartTypeEx == SeriesChartTypeEx.VarianceBar);
                if (series == null)
                {
                    return false;
                }
                else
                {
                    string val;
                    series.CustomAttributes.TryGetValue("DataLabelPosition", out val);
                    return val == "VarianceBarNextToVarianceVariance";
                }
            }
            set
            {
                if (value != DataLabelPositionNextToVariance)
                {
                    // Each state is a pair of positions: one for the standard (value) series and
                    // one for the variance series, which are kept together.
                    string lhspos = (value) ? "VarianceBarNextToVarianceValue" : "RectangleCenterIfSpace";
                    string rhspos = (value) ? "VarianceBarNextToVarianceVariance" : "VarianceBarVarianceOutside";
                    var lhs = Part.Series.FirstOrDefault(s => s.ChartTypeEx == SeriesChartTypeEx.Standard);
                    var rhs = Part.Series.FirstOrDefault(s => s.ChartTypeEx == SeriesChartTypeEx.VarianceBar);
                    // Both series must exist for anything to be stored. The notification is raised
                    // either way, and the getter then reports what the variance series actually
                    // holds.
                    if (lhs != null && rhs != null)
                    {
                        lhs.CustomAttributes["DataLabelPosition"] = lhspos;
                        rhs.CustomAttributes["DataLabelPosition"] = rhspos;
                    }
                    OnPropertyChanged("DataLabelPositionNextToVariance");
                }
            }
        }

        public bool MarkerBehindSeries
        {
            get
            {
                string val;
                // Defaults to true when there is no series or no stored key; only a stored value
                // that IsTrue rejects gives false.
                return Series == null || !Series.CustomAttributes.TryGetValue("MarkerBehindSeries", out val) ||
                    SerialisableObject.IsTrue(val);
            }
            set
            {
                if (value != MarkerBehindSeries)
                {
                    Series.CustomAttributes["MarkerBehindSeries"] = SerialisableObject.BoolToString(value);
                    OnPropertyChanged("MarkerBehindSeries");
                }
            }
        }

        public int StickWidth
        {
            get
            {
                string val;
                // An absent key gives 0; a present value is parsed with int.Parse, which throws if
                // the text is not an integer in the invariant culture.
                if (Series != null && Series.CustomAttributes.TryGetValue("StickWidth", out val))
                {
                    return int.Parse(val, CultureInfo.InvariantCulture);
                }
                return 0;
            }
            set
            {
                if (value != StickWidth)
                {
                    Series.CustomAttributes["StickWidth"] = value.ToString(CultureInfo.InvariantCulture);
                    OnPropertyChanged("StickWidth");
                }
            }
        }

        public Color WaterfallLineColor
        {
            get
            {
                string val;
                if (Series != null && Series.CustomAttributes.TryGetValue("WaterfallLineColor", out val))
                {
                    // The stored text is HTML colour notation; an absent key reads as Color.Empty.
                    return ColorTranslator.FromHtml(val);
                }
                return Color.Empty;
            }
            set
            {
                if (value != WaterfallLineColor)
                {
                    // ColorTranslator.ToHtml writes a colour name or #RRGGBB with no alpha, so any
                    // transparency in value is not kept.
                    Series.CustomAttributes["WaterfallLineColor"] = ColorTranslator.ToHtml(value);
                    OnPropertyChanged("WaterfallLineColor");
                }
            }
        }

        /// <summary>
        /// Backing store for FirstForecastMemberVariable; only the first constructor fills it.
        /// </summary>
        public StringRangeViewModel _firstForecastMemberVariable;
        public StringRangeViewModel FirstForecastMemberVariable
        {
            get { return _firstForecastMemberVariable; }
            set
            {
                if (value != _firstForecastMemberVariable)
                {
                    _firstForecastMemberVariable = value;
                    OnPropertyChanged("FirstForecastMemberVariable");
                }
            }
        }

        private void FirstForecastMemberChanged(IVariable v)
        {
            // The as cast yields null if the edited variable isn't an IVariable<string>, and that
            // null is written to the part.
            Part.FirstForecastMember = v as IVariable<string>;
            OnPropertyChanged("FirstForecastMember");
        }

        // swapable
        public bool IsSwapable { get; set; }

        /// <summary>
        /// Read by IsLabelOptionsVisible, where null and "series" both count as a series entry.
        /// </summary>
        public string Style { get; set; }

        public bool TooltipOverride
        {
            get { return Template.ToolTipText != null; }
            set
            {
                if (TooltipOverride != value)
                {
                    // An empty string means the tooltip is overridden but has no text yet; null
                    // means no override. Writing null through TooltipText also ends the override.
                    Template.ToolTipText = value ? string.Empty : null;
                    OnPropertyChanged("TooltipOverride");
                    OnPropertyChanged("TooltipText");
                }
            }
        }

        public string TooltipText
        {
            get { return Template.ToolTipText; }
            set
            {
                if (TooltipText != value)
                {
                    Template.ToolTipText = value;
                    OnPropertyChanged("TooltipText");
                }
            }
        }

        public bool IsLabelOptionsVisible
        {
            get
            {  
                // Label options show only for non-IBCS tuples whose style is unset or "series".
                return Type != SmallMultipleChart.CustomisedTuple.Types.IbcsType && (Style == null || Style == "series"); 
            }
        }

        public bool DataLabelOverride
        {
            get { return Template.LabelText != null; }
            set
            {
                if (DataLabelOverride != value)
                {
                    // Same empty-string/null rule as TooltipOverride, applied to the label text.
                    Template.LabelText = value ? string.Empty : null;
                    OnPropertyChanged("DataLabelOverride");
                    OnPropertyChanged("DataLabelText");
                }
            }
        }

        public string DataLabelText
        {
            get { return Template.LabelText; }
            set
            {
                if (DataLabelText != value)
                {
                    Template.LabelText = value;
                    OnPropertyChanged("DataLabelText");
                }
            }
        }

        #region Fill color
        public bool FillColorOptionsVisible
        {
            get
            {
                // Visible when this template overrides to Bubble, or when it has no chart type
                // override and the dialog chart's Y-axis series template is Bubble or Point.
                return ChartType == SeriesChartType.Bubble || 
                    (!Template.ChartType.HasValue && Chart != null && (Chart.Template.ChartArea.AxisY.SeriesTemplate.Type == SeriesChartType.Bubble || Chart.Template.ChartArea.AxisY.SeriesTemplate.Type == SeriesChartType.Point));
            }
        }
        #endregion

        #region Marker

        public bool MarkerOptionsVisible
        {
            get 
            {
                // Chart is tested for null before IsMarkerType is called, because that method
                // reads Chart without checking.
                return ChartType == SeriesChartType.Bubble || 
                    (!Template.ChartType.HasValue && Chart != null && IsMarkerType());
            }
        }

        private bool IsMarkerType()
        {
            // Marker options count for these base series types, and also when the template's
            // extended marker style is bubble or circle, or when it is an area series with no
            // extended marker style.
            var t = Chart.Template.ChartArea.AxisY.SeriesTemplate.Type;
            return t == SeriesChartType.Point ||
                    t == SeriesChartType.Bubble ||
                    t == SeriesChartType.FastPoint ||
                    t == SeriesChartType.Column ||
                    t == SeriesChartType.Bar ||
                    t == SeriesChartType.Line ||
                    IsBubble ||
                    IsDot ||
                    IsScatter;
        }

        private bool IsBubble
        {
            get { return Chart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.Bubble; }
        }

        private bool IsDot
        {
            get { return Chart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.Circle; }
        }

        private bool IsScatter
        {
            // An area template with no extended marker style counts as a marker type here.
            get { return Chart.Template.ChartArea.AxisY.SeriesTemplate.Type == SeriesChartType.Area && Chart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.None; }
        }
        #endregion

        public Color FillColor
        {
            get {
                var ac = Template.FillColor.GetValueOrDefault();
                // Alpha is collapsed to 0 or 255 so colour pickers see an opaque colour; partial
                // transparency is exposed separately through FillTransparencyPc. An unset fill
                // reads with alpha 0.
                return Color.FromArgb(ac.A == 0 ? 0 : 255, ac);
            }
            set
            {
                if (FillColor != value)
                {
                    // A transparent pick is stored as is. Otherwise the existing alpha is kept, or
                    // 255 if the fill was transparent or unset: with a stored alpha of 128,
                    // picking red stores red at alpha 128.
                    if (value.A == 0) {
                        // transparent
                        Template.FillColor = value;
                    } else {
                        // set the color and the transparency
                        Template.FillColor = Color.FromArgb(FillColor.A == 0 ? 255 : FillTransparency, value); ;
                    }

                    OnPropertyChanged("FillColor");
                    OnPropertyChanged("FillTransparencyEnabled");
                    OnPropertyChanged("FillTransparencyPc");
                }
            }
        }

        public int FillTransparency
        {
            // The raw alpha 0–255 of the stored fill; an unset fill gives 0, since Convert.ToInt32
            // turns a null object into 0.
            get { return Convert.ToInt32(Template.FillColor?.A); }
        }

        public int FillTransparencyPc
        {
            get {
                // Converts alpha to a transparency percentage: alpha 178 gives 178/255 ≈ 0.698, so
                // (1 − 0.698) × 100 ≈ 30.2, truncated to 30.
                double val = (double)FillTransparency / 255.0;
                return (int)((1.0 - val) * 100.0);
            }
            set
            {
                // Integer arithmetic runs before the conversion to double: 30 gives 70 × 255 / 100
                // = 178, 0 gives 255 and 100 gives 0. The RGB part comes from FillColor, so only
                // the alpha changes.
                double trans = ((100 - value) * 255) / 100;
                Template.FillColor = Color.FromArgb((int)trans, FillColor);
                OnPropertyChanged("FillTransparencyPc");
            }
        }

        public bool FillTransparencyEnabled
        {
            get {
                // Transparency can be edited only once a fill colour is set and is not fully
                // transparent.
                return Template.FillColor != null && Template.FillColor?.A != 0;
            }
        }

        public bool IsDataPoint
        {
            get { return Type == SmallMultipleChart.CustomisedTuple.Types.IbcsType; }
        }

        public bool ApplyToSelf
        {
            get {
                // A null Tuple reads as false, so this is also false outside dialog mode.
                return Tuple?.ApplyTo == SmallMultipleChart.CustomisedTuple.ApplyToTypes.Self; 
            }
            set 
            { 
                if (ApplyToSelf != value)
                {
                    // Turning the flag off selects All; the setter needs a non-null Tuple.
                    Tuple.ApplyTo = (value) ? SmallMultipleChart.CustomisedTuple.ApplyToTypes.Self : SmallMultipleChart.CustomisedTuple.ApplyToTypes.All;
                    OnPropertyChanged("ApplyToSelf");
                }
            }
        }
#endregion
    }
}
