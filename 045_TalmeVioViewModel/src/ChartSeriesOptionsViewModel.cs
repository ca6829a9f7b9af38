/*
 * Holds view models for chart option editors: series, whole chart, axis, font, small-multiple
 * permission, chart area and axis labels. All but the permission view model derive from
 * ObjectPropertiesBaseViewModel, so most of their properties go through its GetValue/SetValue
 * keyed by the property name, while a few keep their own fields or write straight to the model
 * object. The axis view model composes the others: it owns a series view model for scaled axes,
 * three DoubleRangeViewModels, a FontPickerViewModel and a ChartLabelOptionsViewModel, and relays
 * some of their change notifications. Its AcceptEdit and CancelEdit call the base first and then
 * the same method on each child. FontPickerViewModel edits a private copy of a CellFormat and
 * writes font and colour back to the original only on AcceptEdit.
 */
using TalmeVio.View;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Input;

using TalmeVio.Model;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.Model.Charting;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Edits one SeriesTemplate. Most settings go through the base's name-keyed storage, but
    /// LabelHideNullAndZero and PointWidth read and write the series object directly. A font picker
    /// for the series label format is created with it and follows its accept and cancel.
    /// </summary>
    public class ChartSeriesOptionsViewModel : ObjectPropertiesBaseViewModel
    {
        /// <summary>
        /// Needed for the properties that bypass the base storage and for the border reset in
        /// AcceptEdit.
        /// </summary>
        private SeriesTemplate _series;

        public ChartSeriesOptionsViewModel(ApplicationContext ctx, SeriesTemplate series)
            : base(ctx, series)
        {
            LabelFormat = new FontPickerViewModel(ctx, series.LabelFormat);
            _series = series;
        }

        public override void CancelEdit()
        {
            base.CancelEdit();
            // The label font picker is its own view model over series.LabelFormat, so it is
            // cancelled here together with the base.
            LabelFormat.CancelEdit();
        }
        public override void AcceptEdit()
        {
            // The base accept runs first, then the label font picker writes its font and colour
            // into series.LabelFormat.
            base.AcceptEdit();
            LabelFormat.AcceptEdit();

            // Reset the border to remove the weird value assigned when colouring
            _series.BorderWidth = _series.DefaultLineBorderWidth;
        }

        public FontPickerViewModel LabelFormat { get; private set; }

        /// <summary>
        /// Maps one checkbox onto BackStyle: true selects Cylinder and false selects Rectangle.
        /// Assigning the value it already reports does nothing, so false leaves any non-cylinder
        /// style unchanged.
        /// </summary>
        public Boolean IsCylinder
        {
            get
            {
                return this.BackStyle == BackStyle.Cylinder;
            }
            set
            {
                if (this.IsCylinder != value)
                {
                    this.BackStyle = value ? BackStyle.Cylinder : BackStyle.Rectangle;
                }
            }
        }

        public BackStyle BackStyle
        {
            get { return this.GetValue<BackStyle>("BackStyle"); }
            set
            {
                // IsCylinder is derived from BackStyle, so its change is raised only when SetValue
                // reports that BackStyle really changed.
                if (SetValue(value, "BackStyle"))
                {
                    OnPropertyChanged("IsCylinder");
                }
            }
        }

        public CircleSizingModes SizingMode
        {
            get { return this.GetValue<CircleSizingModes>("SizingMode"); }
            set { SetValue(value, "SizingMode"); }
        }
        public MarkerStyle MarkerStyle
        {
            get { return this.GetValue<MarkerStyle>("MarkerStyle"); }
            set { SetValue(value, "MarkerStyle"); }
        }
        public int MarkerMinSize
        {
            get { return this.GetValue<int>("MarkerMinSize"); }
            set { SetValue(value, "MarkerMinSize"); }
        }
        public int MarkerSize
        {
            get { return this.GetValue<int>("MarkerSize"); }
            set { SetValue(value, "MarkerSize"); }
        }
        public bool MinAtZero
        {
            get { return this.GetValue<bool>("MinAtZero"); }
            set { SetValue(value, "MinAtZero"); }
        }

        public bool ToolTipVisible
        {
            get { return this.GetValue<bool>("ToolTipVisible"); }
            set { SetValue(value, "ToolTipVisible"); }
        }
        public String ToolTipText
        {
            get { return this.GetValue<String>("ToolTipText"); }
            set { SetValue(value, "ToolTipText"); }
        }
        public String ToolTipHtml
        {
            get { return this.GetValue<String>("ToolTipHtml"); }
            set { SetValue(value, "ToolTipHtml"); }
        }
        public Color TooltipBackcolour
        {
            get { return this.GetValue<Color>("TooltipBackcolour"); }
            set { SetValue(value, "TooltipBackcolour"); }
        }

        public bool LabelVisible
        {
            get { return this.GetValue<bool>("LabelVisible"); }
            set { SetValue(value, "LabelVisible"); }
        }
        public String LabelText
        {
            get { return this.GetValue<String>("LabelText"); }
            set { SetValue(value, "LabelText"); }
        }
        public bool StackedTotalLabelVisible
        {
            get { return this.GetValue<bool>("StackedTotalLabelVisible"); }
            set { SetValue(value, "StackedTotalLabelVisible"); }
        }
        public bool LabelDisplayOverlap
        {
            get { return this.GetValue<bool>("LabelDisplayOverlap"); }
            set { SetValue(value, "LabelDisplayOverlap"); }
        }
        public LabelDisplaySelectors LabelDisplaySelector
        {
            get { return this.GetValue<LabelDisplaySelectors>("LabelDisplaySelector"); }
            set { SetValue(value, "LabelDisplaySelector"); }
        }
        /// <summary>
        /// Reads true only when both series flags are set. For example, LabelHideNull true and
        /// LabelHideZero false reads as false, and setting it true then turns both on.
        /// </summary>
        public bool LabelHideNullAndZero
        {
            get { return _series.LabelHideNull && _series.LabelHideZero; }
            set
            {
                if (value != LabelHideNullAndZero)
                {
                    // Writes both flags straight to the series with one chained assignment, not
                    // through SetValue, so the pair always ends up equal after a set.
                    _series.LabelHideNull = _series.LabelHideZero = value;
                    OnPropertyChanged("LabelHideNullAndZero");
                }
            }
        }

        public Boolean ColourByCategory
        {
            get { return this.GetValue<Boolean>("ColourByCategory"); }
            set { SetValue(value, "ColourByCategory"); }
        }
        public Int32 DefaultLineBorderWidth
        {
            get { return this.GetValue<Int32>("DefaultLineBorderWidth"); }
            set { SetValue(value, "DefaultLineBorderWidth"); }
        }
        public Color Color
        {
            get { return this.GetValue<Color>("Color"); }
            set { SetValue(value, "Color"); }
        }
        public Color BorderColor
        {
            get { return this.GetValue<Color>("BorderColor"); }
            set { SetValue(value, "BorderColor"); }
        }
        public SeriesChartType Type
        {
            get { return this.GetValue<SeriesChartType>("Type"); }
            set
            {
                // IsSpline is derived from Type, so it is refreshed only when the stored type
                // really changed.
                if (SetValue(value, "Type"))
                {
                    OnPropertyChanged("IsSpline");
                }
            }
        }
        /// <summary>
        /// true selects Spline and false selects Line. Setting false while Type is already
        /// something other than Spline does nothing, because the getter already reports false.
        /// </summary>
        public Boolean IsSpline
        {
            get
            {
                return this.Type == SeriesChartType.Spline;
            }
            set
            {
                if (this.IsSpline != value)
                {
                    this.Type = value ? SeriesChartType.Spline : SeriesChartType.Line;
                }
            }
        }
        /// <summary>
        /// Stored as text in the series' CustomAttributes under "PointWidth", not in the base
        /// storage. The setter writes immediately and raises both PointWidth and PointWidthPercent.
        /// </summary>
        public double PointWidth
        {
            get
            {
                double result;
                // Parsed with the invariant culture. Text that doesn't parse as a number is
                // reported as 0.8.
                if (!double.TryParse(_series.CustomAttributes["PointWidth"], NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                    result = 0.8;
                return result;
            }
            set
            {
                if (value != this.PointWidth)
                {
                    // Written with the invariant culture so the stored text always uses a dot, for
                    // example "0.5", and reads back through the invariant parse above.
                    _series.CustomAttributes["PointWidth"] = value.ToString(CultureInfo.InvariantCulture);
                    OnPropertyChanged("PointWidth");
                    OnPropertyChanged("PointWidthPercent");
                }
            }
        }
        /// <summary>
        /// Integer view of PointWidth for the UI. The cast truncates, so 0.755 reads as 75 and not
        /// 76.
        /// </summary>
        public int PointWidthPercent
        {
            get
            {
                return (int)(this.PointWidth * 100.0);
            }
            set
            {
                if (value != this.PointWidthPercent)
                {
                    // For example, 75 stores 0.75. PointWidth's setter then compares and raises
                    // both notifications.
                    this.PointWidth = value / 100.0;
                }
            }
        }
        public bool FillBehindSeries
        {
            get { return this.GetValue<bool>("FillBehindSeries"); }
            set { SetValue(value, "FillBehindSeries"); }
        }
    }
    /// <summary>
    /// Edits a ChartTemplate's back, border and chart-area separator colours through the base's
    /// name-keyed storage.
    /// </summary>
    public class ChartTemplateOptionsViewModel : ObjectPropertiesBaseViewModel
    {
        public ChartTemplateOptionsViewModel(ApplicationContext ctx, ChartTemplate template)
            : base(ctx, template )
        {
        }

        public Color BackColor
        {
            get { return this.GetValue<Color>("BackColor"); }
            set { SetValue(value, "BackColor"); }
        }
        public Color BorderColor
        {
            get { return this.GetValue<Color>("BorderColor"); }
            set { SetValue(value, "BorderColor"); }
        }
        public Color ChartAreaSeparatorLineColor
        {
            get { return this.GetValue<Color>("ChartAreaSeparatorLineColor"); }
            set { SetValue(value, "ChartAreaSeparatorLineColor"); }
        }
    }
    /// <summary>
    /// Edits one AxisTemplate. The constructor builds child view models for the ranges, label font
    /// and label options, plus a series view model when the axis has a scale. AcceptEdit writes the
    /// children's results back onto the axis after the base accept.
    /// </summary>
    public class ChartAxisOptionsViewModel : ObjectPropertiesBaseViewModel
    {
        /// <summary>
        /// Held outside the base storage: it is loaded from the major grid in the constructor and
        /// written back in AcceptEdit.
        /// </summary>
        private Color _gridLineColor;
        /// <summary>
        /// Three states: null means the user never touched the automatic-interval checkbox, so
        /// IsIntervalAuto is derived from Interval. Otherwise the stored choice wins.
        /// </summary>
        private bool? _isIntervalAuto;

        public AxisTemplate Axis { get; private set; }

        public ChartAxisOptionsViewModel(ApplicationContext ctx, AxisTemplate axis)
            : base(ctx, axis )
        {
            this.Axis = axis;

            // Only an AxisWithScaleTemplate carries a series template. For any other axis Series
            // stays null, which is why AcceptEdit and CancelEdit check it.
            var axisScale = axis as AxisWithScaleTemplate;
            if (axisScale != null)
            {
                this.Series = new ChartSeriesOptionsViewModel(ctx, axisScale.SeriesTemplate);
            }
            this.MinRange = new DoubleRangeViewModel(ctx, axis.Minimum);
            this.MaxRange = new DoubleRangeViewModel(ctx, axis.Maximum);
            this.CrossRange = new DoubleRangeViewModel(ctx, axis.Crossing);
            this.LabelFormat = new FontPickerViewModel(ctx, axis.LabelStyle.Format);
            this.LabelOptions = new ChartLabelOptionsViewModel(ctx, axis.LabelStyle);
            // A disabled major grid is shown as Color.Empty. AcceptEdit turns the colour back into
            // the enabled flag.
            this.GridLineColor = axis.MajorGrid.Enabled ? axis.MajorGrid.LineColor : Color.Empty;

            // Subscribed after all children exist, so their changes during construction are not
            // relayed.
            this.LabelFormat.PropertyChanged += LabelFormat_PropertyChanged;
            this.LabelOptions.PropertyChanged += LabelOptions_PropertyChanged;
            this.MinRange.PropertyChanged += Range_PropertyChanged;
            this.MaxRange.PropertyChanged += Range_PropertyChanged;
            this.CrossRange.PropertyChanged += Range_PropertyChanged;
        }
        private void LabelFormat_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Raises a change under the literal name "LabelFormat_PropertyChanged", whatever
            // property of the font picker changed.
            OnPropertyChanged("LabelFormat_PropertyChanged");
        }
        void LabelOptions_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Every label-option change except FormatOverride is re-raised under the same property
            // name on this view model.
            if (e.PropertyName != "FormatOverride")
                OnPropertyChanged(e.PropertyName);

        }
        void Range_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "UseRange" && ((DoubleRangeViewModel)sender).UseRange == true)
                return; // Properties will be validated on accept, as they may become valid depending which of the range values is 'used'.

            // Other range changes are re-raised under the same name on this view model.
            // "AddressEdited" is not passed on.
            if (e.PropertyName != "AddressEdited")
            {
                OnPropertyChanged(e.PropertyName);
            }
        }
        public ChartLabelOptionsViewModel LabelOptions { get; private set; }

        public FontPickerViewModel LabelFormat { get; private set; }

        /// <summary>
        /// Writes straight to Axis.LabelStyle.Format, not to the LabelFormat picker's private copy,
        /// so the change is not held back until accept. Any alignment other than Left, Center
        /// included, reads as right-aligned.
        /// </summary>
        public bool IsTextAlignmentLeft
        {
            get
            {
                return this.Axis.LabelStyle.Format.TextAlignment == CellFormat.HorizontalAlignments.Left;
            }
            set
            {
                if (value != IsTextAlignmentLeft)
                {
                    this.Axis.LabelStyle.Format.TextAlignment = value ? CellFormat.HorizontalAlignments.Left : CellFormat.HorizontalAlignments.Right;
                    OnPropertyChanged("IsTextAlignmentLeft");
                    OnPropertyChanged("IsTextAlignmentRight");
                }
            }
        }
        public bool IsTextAlignmentRight
        {
            get
            {
                return !IsTextAlignmentLeft;
            }
            set
            {
                if (value != IsTextAlignmentRight)
                {
                    // Goes through the left setter, which changes the alignment and raises both
                    // notifications. This setter then raises IsTextAlignmentRight once more.
                    IsTextAlignmentLeft = !value;
                    OnPropertyChanged("IsTextAlignmentRight");
                }
            }
        }

        public DoubleRangeViewModel MinRange { get; private set; }
        public DoubleRangeViewModel MaxRange { get; private set; }
        public DoubleRangeViewModel CrossRange { get; private set; }

        public bool MinMaxTrySetToZero
        {
            get { return this.GetValue<bool>("MinMaxTrySetToZero"); }
            set { SetValue(value, "MinMaxTrySetToZero"); }
        }
        public bool MinMaxAutoIgnoreOutliers
        {
            get { return this.GetValue<bool>("MinMaxAutoIgnoreOutliers"); }
            set { SetValue(value, "MinMaxAutoIgnoreOutliers"); }
        }

        /// <summary>
        /// Builds the choices for MatchScaleTo, so it must run before that property is read. It
        /// finds the worksheet whose small-multiple charts include one with smc's Guid, and lists
        /// every other chart there under its caption.
        /// </summary>
        internal void SetupMatchScaleToItems(SmallMultipleChart smc)
        {
            var caption = ServiceProvider.Current.GetInstance<TalmeVio.View.ICaptionProvider>();
            var list = new List<ListItemViewModel<Guid>>();
            var worksheet = Workbook.Worksheets.FirstOrDefault(s => s.SmallMultipleCharts.Any(c => c.Guid == smc.Guid));

            // The first entry is always a blank item with Guid.Empty. It stands for no matching
            // chart and is the fallback MatchScaleTo returns.
            list.Add(ListItemViewModel.Create<Guid>(Context, Guid.Empty, ""));

            if (worksheet != null)
            {
                foreach (SmallMultipleChart chart in worksheet.SmallMultipleCharts)
                {
                    // A chart is never offered as a match for its own scale. If no worksheet holds
                    // smc, only the blank entry remains.
                    if (chart.Guid != smc.Guid)
                    {
                        list.Add(ListItemViewModel.Create<Guid>(Context, chart.Guid, caption.GetCaption(chart)));
                    }
                }
            }
            this.MatchScaleToItems = list;
        }
        public ListItemViewModel<Guid> MatchScaleTo
        {
            get 
            {
                // The stored value is a Guid, so the getter turns it back into the list item that
                // carries that Guid.
                var selected = this.MatchScaleToItems.FirstOrDefault(x => x.Value == this.GetValue<Guid>("MatchScaleTo"));
                if (selected == null)
                {
                    // A stored Guid that matches no listed chart shows as the blank Guid.Empty
                    // entry.
                    selected = MatchScaleToItems.FirstOrDefault(x => x.Value == Guid.Empty);
                }
                return selected;
            }
            // Only the item's Guid is stored, not the item itself.
            set { SetValue(value.Value, "MatchScaleTo"); }
        }
        public List<ListItemViewModel<Guid>> MatchScaleToItems { get; private set; }

        public override void AcceptEdit()
        {
            base.AcceptEdit();

            // An explicit choice of automatic interval writes NaN to the axis after the base
            // accept copies edited values, so a leftover typed Interval cannot win; when the
            // checkbox was never touched the field stays null and the stored interval is left
            // alone.
            if (_isIntervalAuto ?? false)
                Axis.Interval = double.NaN;

            // Series exists only for scaled axes (see the constructor).
            if (this.Series != null)
            {
                this.Series.AcceptEdit();
            }
            // Each range view model converts its edit back into the axis value, overwriting
            // whatever the base accept left in Minimum, Maximum and Crossing.
            this.Axis.Minimum = this.MinRange.GetVariable();
            this.Axis.Maximum = this.MaxRange.GetVariable();
            this.Axis.Crossing = this.CrossRange.GetVariable();

            this.LabelFormat.AcceptEdit();

            this.LabelOptions.AcceptEdit();

            // GridLineColor lives in a field, not in the base storage, so it is copied explicitly.
            this.Axis.MajorGrid.LineColor = this.GridLineColor;
            // The grid is enabled only when the chosen colour is not transparent according to
            // IsTransparent. The Color.Empty shown for a disabled grid keeps it disabled if that
            // extension counts Empty as transparent.
            this.Axis.MajorGrid.Enabled = !Axis.MajorGrid.LineColor.IsTransparent();
        }
        public override void CancelEdit()
        {
            base.CancelEdit();

            if (this.Series != null)
            {
                this.Series.CancelEdit();
            }
            this.LabelFormat.CancelEdit();
            this.LabelOptions.CancelEdit();
        }
        public ChartSeriesOptionsViewModel Series { get; private set; }
        public Color GridLineColor
        {
            get
            {
                return this._gridLineColor;
            }
            set
            {
                if (this.GridLineColor != value)
                {
                    this._gridLineColor = value;
                    OnPropertyChanged("GridLineColor");
                }
            }
        }
        public Color LineColor
        {
            get { return this.GetValue<Color>("LineColor"); }
            set { SetValue(value, "LineColor"); }
        }
        public String TitleOverride
        {
            get { return this.GetValue<String>("TitleOverride"); }
            set { SetValue(value, "TitleOverride"); }
        }
        public bool TitleIsAuto
        {
            get { return this.GetValue<bool>("TitleIsAuto"); }
            set { SetValue(value, "TitleIsAuto"); }
        }
        public bool IsReversed
        {
            get { return this.GetValue<bool>("IsReversed"); }
            set { SetValue(value, "IsReversed"); }
        }
        public bool IsIntervalAuto
        {
            get
            {
                // The ?? operator binds more loosely than ||, so the stored choice, when set, is
                // returned on its own. Otherwise the result is whether Interval is 0. Because the
                // Interval getter reports NaN as 0, a stored NaN also reads as automatic.
                return _isIntervalAuto ?? double.IsNaN(this.Interval) || this.Interval == 0;
            }
            set
            {
                _isIntervalAuto = value;
                OnPropertyChanged("IsIntervalAuto");
            }
        }
        public double Interval
        {
            get
            {
                // A stored NaN marks an automatic interval. It is shown as 0 so the edit box never
                // displays NaN.
                var interval = this.GetValue<double>("Interval");
                if (double.IsNaN(interval))
                    interval = 0;
                return interval;
            }
            set { SetValue(value, "Interval"); }
        }
        public bool SpaceAfterTotals
        {
            get { return this.GetValue<bool>("SpaceAfterTotals"); }
            set { SetValue(value, "SpaceAfterTotals"); }
        }
        public bool IndentDrilledMembers
        {
            get { return this.GetValue<bool>("IndentDrilledMembers"); }
            set { SetValue(value, "IndentDrilledMembers"); }
        }
        public int IndentSize
        {
            get { return this.GetValue<int>("IndentSize"); }
            set { SetValue(value, "IndentSize"); }
        }
        public bool ShowDrillIndicator
        {
            get { return this.GetValue<bool>("ShowDrillIndicator"); }
            set { SetValue(value, "ShowDrillIndicator"); }
        }
        public DrillIndicatorStyles DrillIndicatorStyle
        {
            get { return this.GetValue<DrillIndicatorStyles>("DrillIndicatorStyle"); }
            set { SetValue(value, "DrillIndicatorStyle"); }
        }
        public Color DrillIndicatorColor
        {
            get { return this.GetValue<Color>("DrillIndicatorColor"); }
            set { SetValue(value, "DrillIndicatorColor"); }
        }
    }
    /// <summary>
    /// Edits a font and text colour without touching the source CellFormat until AcceptEdit. The
    /// edits go to a copy in Format, and visibility is kept in a flag. The property setters mark
    /// Edited and raise their own change.
    /// </summary>
    public class FontPickerViewModel : ObjectPropertiesBaseViewModel
    {
        /// <summary>
        /// The CellFormat given by the caller. It is written only in AcceptEdit.
        /// </summary>
        private CellFormat _format;
        /// <summary>
        /// True when the text is hidden. On accept it is written back as ForeColor = Color.Empty.
        /// </summary>
        private bool _isHidden;

        public FontPickerViewModel(ApplicationContext ctx, CellFormat format)
            : base(ctx, format)
        {
            this.PickFont = new RelayCommand(_ => this.OnPickFont());
            this.HideFont = new RelayCommand(_ => this.OnHideFont());

            _format = format;
            // The copy lets every edit be dropped by not calling AcceptEdit, while the original
            // stays unchanged.
            this.Format = new CellFormat();
            this.Format.CopyFrom(format);

            if (Format.ForeColor == Color.Empty)
            {
                // We don't document the 'use Empty colour' behaviour for axis labels, or series border.
                // So we use Empty as the 'text hidden' marker.

                _isHidden = true;
                Format.ForeColor = Color.Gray; // Default colour to show when user changes font and makes it visible..
            }
        }
        public override void AcceptEdit()
        {
            base.AcceptEdit();

            // Only a font the copy reports as valid is written back, otherwise the original font
            // is left as it was. The colour is written in either case.
            if (Format.FontValid)
            {
                this._format.SetFont(Format.GetFont());
            }
            _format.ForeColor = _isHidden ? Color.Empty : Format.ForeColor;
        }

        /// <summary>
        /// The choices offered for Orientation. A new array is returned on each read.
        /// </summary>
        public int[] Angles
        {
            get
            {
                return new int[] { 90, 45, 0, -45, -90 };
            }
        }
        public int Orientation
        {
            get { return this.GetValue<int>("Orientation"); }
            set { SetValue(value, "Orientation"); }
        }

        /// <summary>
        /// Setting it raises Description and Format rather than Visible, and leaves Edited as it
        /// was. A hidden font still keeps a Gray ForeColor in the copy.
        /// </summary>
        public bool Visible
        {
            get
            {
                return !_isHidden;
            }
            set
            {
                if (Visible != value)
                {
                    _isHidden = !value;
                    OnPropertyChanged("Description");
                    OnPropertyChanged("Format");
                }
            }
        }
        public CellFormat Format { get; private set; }
        public String FontFamily
        {
            get
            {
                return Format.FontFamily;
            }
            set
            {
                if (FontFamily != value)
                {
                    Format.FontFamily = value;
                    // Each of the font setters below follows the same pattern: change the copy
                    // only when the value differs, set Edited, and raise the property's own
                    // change.
                    this.Edited = true;
                    OnPropertyChanged("FontFamily");
                }
            }
        }
        public int FontSize
        {
            get
            {
                return Format.FontSize;
            }
            set
            {
                if (FontSize != value)
                {
                    Format.FontSize = value;
                    this.Edited = true;
                    OnPropertyChanged("FontSize");
                }
            }
        }
        public bool Bold
        {
            get
            {
                return Format.Bold == CellFormat.DoFormatting.On;
            }
            set
            {
                if (Bold != value)
                {
                    Format.Bold = value ? CellFormat.DoFormatting.On : CellFormat.DoFormatting.Off;
                    this.Edited = true;
                    OnPropertyChanged("Bold");
                }
            }
        }
        public bool Italic
        {
            get
            {
                return Format.Italic == CellFormat.DoFormatting.On;
            }
            set
            {
                if (Italic != value)
                {
                    Format.Italic = value ? CellFormat.DoFormatting.On : CellFormat.DoFormatting.Off;
                    this.Edited = true;
                    OnPropertyChanged("Italic");
                }
            }
        }
        public bool Underline
        {
            get
            {
                return Format.Underline == CellFormat.DoFormatting.On;
            }
            set
            {
                if (Underline != value)
                {
                    Format.Underline = value ? CellFormat.DoFormatting.On : CellFormat.DoFormatting.Off;
                    this.Edited = true;
                    OnPropertyChanged("Underline");
                }
            }
        }
        public Color ForeColor
        {
            get
            {
                return Format.ForeColor;
            }
            set
            {
                if (ForeColor != value)
                {
                    Format.ForeColor = value;
                    this.Edited = true;
                    OnPropertyChanged("ForeColor");
                }
            }
        }

        public CellFormat.HorizontalAlignments TextAlignment
        {
            get
            {
                return Format.TextAlignment;
            }
            set
            {
                if (TextAlignment != value)
                {
                    Format.TextAlignment = value;
                    this.Edited = true;
                    OnPropertyChanged("TextAlignment");
                    // The two alignment checkboxes are derived from TextAlignment, so they are
                    // refreshed together here.
                    OnPropertyChanged("IsLeftAligned");
                    OnPropertyChanged("IsCenterAligned");
                }
            }
        }
        /// <summary>
        /// Only a change to true moves the alignment. Assigning false while left-aligned assigns
        /// Left again, which the TextAlignment setter ignores as unchanged.
        /// </summary>
        public bool IsLeftAligned
        {
            get
            {
                return this.TextAlignment == CellFormat.HorizontalAlignments.Left;
            }
            set
            {
                if (this.IsLeftAligned != value)
                {
                    this.TextAlignment = CellFormat.HorizontalAlignments.Left;
                }
            }
        }
        public bool IsCenterAligned
        {
            get
            {
                return this.TextAlignment == CellFormat.HorizontalAlignments.Center;
            }
            set
            {
                if (this.IsCenterAligned != value)
                {
                    this.TextAlignment = CellFormat.HorizontalAlignments.Center;
                }
            }
        }
        /// <summary>
        /// Enumerates the installed font families again on every read and returns a new list of
        /// their names.
        /// </summary>
        public List<String> FontFamilies
        {
            get
            {
                List<String> fontFamilies = new List<String>();

                System.Drawing.Text.InstalledFontCollection installedFonts = new System.Drawing.Text.InstalledFontCollection();
                foreach (System.Drawing.FontFamily family in installedFonts.Families)
                {
                    fontFamilies.Add(family.Name);
                }
                return fontFamilies;
            }
        }
        /// <summary>
        /// Fixed list of point sizes offered in the UI. A new list is returned on each read.
        /// </summary>
        public List<int> FontSizes
        {
            get
            {
                return new List<int>() { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };
            }
        }

        /// <summary>
        /// Hidden text shows the localized "FontHidden" string. Otherwise the caption is built from
        /// the copy's valid font and ForeColor, using the "smAxisTitleFontDescription" template.
        /// </summary>
        public String Description
        {
            get
            {
                if (_isHidden)
                {
                    return this.GetString("FontHidden");
                }
                else
                {
                    return TalmeVio.View.CaptionGenerator.GetCaption(this.Format.GetValidFont(), this.Format.ForeColor, "smAxisTitleFontDescription");
                }
            }
        }

        void OnPickFont()
        {
            var font = this.Format.GetValidFont();
            var color = this.Format.ForeColor;

            // The first delegate seeds the dialog with the current font and colour, and the second
            // copies the dialog's choice back into the locals. Only a true result applies them.
            if (Forms.FormExtensions.ShowDialog<Forms.IFontDialog>(f => { f.Font = font; f.Color = color; }, f => { font = f.Font; color = f.Color; }) == true)
            {
                // Picking a font always makes the text visible again, even if it was hidden
                // before.
                _isHidden = false;

                this.Format.SetFont(font);
                this.Format.ForeColor = color;

                OnPropertyChanged("Description");
                OnPropertyChanged("Format");

                this.Edited = true;
            }
        }
        /// <summary>
        /// Only the flag makes the text hidden; the Gray colour is kept so the copy still has a
        /// visible colour if the text is shown again. Unlike picking a font, this does not set
        /// Edited.
        /// </summary>
        void OnHideFont()
        {
            _isHidden = true;
            this.Format.ForeColor = Color.Gray;

            OnPropertyChanged("Description");
            OnPropertyChanged("Format");
        }

        public ICommand PickFont { get; set; }
        public ICommand HideFont { get; set; }

        /// <summary>
        /// Set by the font setters and by a confirmed font dialog. Nothing in this class clears it.
        /// </summary>
        internal bool Edited { get; private set; }
    }
    /// <summary>
    /// Pairs a small-multiple permission and a display name with a PermissionAllowed value the user
    /// can change. The value is held in a field, and a change is raised only when it differs.
    /// </summary>
    public class SmcPermissionViewModel : ViewModelBase
    {
        private PermissionAllowed _permission;

        public SmcPermissionViewModel(ApplicationContext ctx, SmallMultiplePermissions smcPermission, PermissionAllowed perm, string name)
            : base(ctx)
        {
            this.SmallMultiplePermission = smcPermission;
            this.Name = name;
            // Assigned through the property, so the constructor's value passes through the same
            // change check as later edits.
            this.Permission = perm;
        }

        public SmallMultiplePermissions SmallMultiplePermission { get; private set; }
        public String Name { get; private set; }
        public PermissionAllowed Permission
        {
            get { return _permission; }
            set
            {
                if (value != Permission)
                {
                    _permission = value;
                    OnPropertyChanged("Permission");
                }
            }
        }
    }

    /// <summary>
    /// Edits a chart area: its back colours and fill, and the range whose cells colour the grid
    /// behind it. Changes reach the template on AcceptEdit.
    /// </summary>
    public class ChartAreaOptionsViewModel : ObjectPropertiesBaseViewModel
    {
        private readonly ChartAreaTemplate _area;

        public ChartAreaOptionsViewModel(ApplicationContext ctx, ChartAreaTemplate area)
            : base(ctx, area)
        {
            _area = area;
            // Wraps the template's BackColorGridRange. The wrapper's UseRange and Range are read
            // back in AcceptEdit.
            BackColorGrid = new RangeViewModel(ctx, area.BackColorGridRange, false);
        }

        public RangeViewModel BackColorGrid { get; private set; }

        public Color BackColor
        {
            get { return this.GetValue<Color>("BackColor"); }
            set { SetValue(value, "BackColor"); }
        }

        public Color BackSecondaryColor
        {
            get { return this.GetValue<Color>("BackSecondaryColor"); }
            set { SetValue(value, "BackSecondaryColor"); }
        }

        public GradientStyle BackGradientStyle
        {
            get { return this.GetValue<GradientStyle>("BackGradientStyle"); }
            set { SetValue(value, "BackGradientStyle"); }
        }

        public ChartHatchStyle BackHatchStyle
        {
            get { return this.GetValue<ChartHatchStyle>("BackHatchStyle"); }
            set { SetValue(value, "BackHatchStyle"); }
        }

        public override void AcceptEdit()
        {
            base.AcceptEdit();
            // An unticked range is stored as null rather than keeping a stale address.
            _area.BackColorGridRange = BackColorGrid.UseRange ? BackColorGrid.Range : null;
        }
    }

    /// <summary>
    /// Edits the labels of a chart axis: layout, staggering and an optional number format that
    /// overrides the data's own.
    /// </summary>
    public class ChartLabelOptionsViewModel : ObjectPropertiesBaseViewModel
    {
        private bool _formatOverride;

        public ChartLabelOptionsViewModel(ApplicationContext ctx, LabelTemplate label)
            : base(ctx, label)
        {
            // The override starts on when the label already has a non-empty FormatString. A null
            // or empty string starts it off.
            _formatOverride = !string.IsNullOrEmpty(label.FormatString);
        }

        public bool AutoLayout
        {
            get { return this.GetValue<bool>("AutoLayout"); }
            set { SetValue(value, "AutoLayout"); }
        }

        public bool TruncatedLabels
        {
            get { return this.GetValue<bool>("TruncatedLabels"); }
            set { SetValue(value, "TruncatedLabels"); }
        }

        public bool IsStaggered
        {
            get { return this.GetValue<bool>("IsStaggered"); }
            set { SetValue(value, "IsStaggered"); }
        }

        public bool IsEndLabelVisible
        {
            get { return this.GetValue<bool>("IsEndLabelVisible"); }
            set { SetValue(value, "IsEndLabelVisible"); }
        }

        public bool NextToAxis
        {
            get { return this.GetValue<bool>("NextToAxis"); }
            set { SetValue(value, "NextToAxis"); }
        }

        /// <summary>
        /// Whether the labels use FormatString; turning it off clears the format.
        /// </summary>
        public bool FormatOverride
        {
            get { return _formatOverride; }
            set
            {
                if (_formatOverride != value)
                {
                    _formatOverride = value;
                    // Turning the override off also clears FormatString through SetValue. Turning
                    // it on leaves FormatString as it is.
                    if (!value)
                        FormatString = null;
                    OnPropertyChanged("FormatOverride");
                }
            }
        }

        public string FormatString
        {
            get { return this.GetValue<string>("FormatString"); }
            set { SetValue(value, "FormatString"); }
        }
    }
}
