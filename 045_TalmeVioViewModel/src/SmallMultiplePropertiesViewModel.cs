/*
 * Lets a user edit the properties of a small multiple chart. The main view model builds child view
 * models over parts of the chart, such as its template, axes, output and reference ranges,
 * permissions, trendlines, custom series and data points. It listens to their PropertyChanged
 * events and turns most edits into a single ChartChanged event. Scalar settings are held through
 * the base class's GetValue/SetValue, except four paging values, which TryGetValue and TrySetValue
 * map onto the chart's column and row axes; many other settings write to the chart model at once.
 * AcceptEdit commits the children, writes the range, legend, padding, permission and connection
 * choices back to the chart and then clears the controller's undo stack. DesignElement chooses
 * which part of the chart is being edited and drives the visibility flags named in UiProps, and
 * the classes at the end cover overlay labels and lines, their positions and their text alignment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Charts;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Every child view model is built over a part of the one SmallMultipleChart passed in. Most of
    /// the handlers below route their changes into ChartChanged, so a listener only has to watch
    /// that one event to know the chart needs redrawing.
    /// </summary>
    public class SmallMultiplePropertiesViewModel : ObjectPropertiesBaseViewModel
    {
        /// <summary>
        /// Set only for cube-based charts, in the constructor. When AcceptEdit finds it differs
        /// from the report's connection, the report is moved to it and rebuilt.
        /// </summary>
        ConnectionViewModelBase _smcConnection;

        bool _refOnTop;
        bool _prettyPrint;
        /// <summary>
        /// A separate list filled from the template's series colours, so palette edits stay here
        /// until AcceptEdit clears the template's list and refills it from this one.
        /// </summary>
        List<Color> _colourPalette;
        bool _isTooltipHtml;
        /// <summary>
        /// Legend width and height are kept in these fields while editing and copied to
        /// Chart.Template.Legend only in AcceptEdit; ResizeDesignElement reloads them from the
        /// template.
        /// </summary>
        int _legendWidth;
        bool _spaceCharts;
        int _legendHeight;
        /// <summary>
        /// Holds the enum's default value until the view sets DesignElement; every Is...Visible
        /// flag is computed from it.
        /// </summary>
        ChartDesignElements _designElement;
        /// <summary>
        /// Created on first read of DesignElements and reused after that.
        /// </summary>
        ListCollectionView _designElements;
        /// <summary>
        /// Remembers where the legend was when it was switched off through DesignElementEnabled, so
        /// switching it back on can restore that position instead of the Middle position used while
        /// hidden.
        /// </summary>
        Positions _legendPosition;
        /// <summary>
        /// May stay null; the SelectedSeries getter then falls back to the first entry of Series.
        /// </summary>
        CustomSeriesTemplateViewModel _selectedSeries;
        /// <summary>
        /// Index into Categories; the setter ignores negative values.
        /// </summary>
        int _selectedCategoryIndex;
        /// <summary>
        /// Index into DataPointSeries, whose entry 0 is the "All" item with a null key, so series
        /// member k sits at index k + 1.
        /// </summary>
        int _selectedDataPointSeriesIndex;
        TrendlineViewModel _selectedTrendline;

        public override string HelpUrl => "https://help.vendor.example/dynamic-chart-properties-3ee2557f-1287-4c11-abad-0277ea65ec89";
        /// <summary>
        /// Every name here is raised as PropertyChanged whenever DesignElement changes. A new
        /// property whose value depends on DesignElement must be added to this list, or its binding
        /// will not refresh when the user picks another part of the chart.
        /// </summary>
        public string[] UiProps { get; } =
            {
                "DesignElement",
                "IsFontOptionsVisible",
                "IsChartElementToggleVisible",
                "DesignElementEnabled",
                "IsChartOptionsVisible",
                "IsLayoutOptionsVisible",
                "IsLegendOptionsVisible",
                "ActiveFormat",
                "ActiveTitle",
                "IsCategoryAxisOptionsVisible",
                "IsValueAxisOptionsVisible",
                "IsY2AxisOptionsVisible",
                "IsRowOptionsVisible",
                "IsTitleOptionsVisible",
                "IsDataLabelsOptionsVisible",
                "IsTooltipOptionsVisible",
                "IsReferenceRangeOptionsVisible",
                "IsSeriesOptionsVisible",
                "IsBusinessChartSeriesOptionsVisible",
                "IsChartTypeOptionsVisible",
                "IsTrendlineOptionsVisible",
                "SelectedTrendline",
                "HasTrendlines",
                "IsDataPointOptionsVisible",
                "IsColumnOptionsVisible",
                "IsLineOptionsVisible",
                "IsBubbleOptionsVisible",
                "IsMarkerSizeOptionsVisible",
                "IsMarkerStyleOptionsVisible",
                "SelectedSeries",
                "CustomDataPoint",
                "Series",
                "DataPointSeries",
                "Categories",
                "HasSeries",
                "IsColumnTitleOptionsVisible",
                "IsTooltipHtml",
                "IsOverlayLineOptionsVisible",
                "IsOverlayLabelOptionsVisible",
                "IsOverlayOptionsVisible",
                "HasOverlays",
                "IsOverlayTitleOptionsVisible",
                "IsXAxisOptionsVisible",
                "IsDrillingOptionsVisible",
                "IsCategoryAlignmentOptionsVisible"
            };

        public SmallMultiplePropertiesViewModel(
            ApplicationContext ctx, SmallMultipleChart chart)
            : base(ctx, chart)
        {
            // Assigned first because almost every following step reads Chart or its template.
            Chart = chart;

            // The palette starts as a new list holding the template's current series colours, so
            // the template is not touched until AcceptEdit.
            ColourPalette = new List<Color>();
            ColourPalette.AddRange(Chart.Template.SeriesColors);

            // One options view model per axis of the template's chart area. YAxis.Series carries
            // the series settings that the shared label and tooltip properties below mirror onto
            // Y2Axis.Series.
            YAxis = new ChartAxisOptionsViewModel(ctx, Chart.Template.ChartArea.AxisY);
            Y2Axis = new ChartAxisOptionsViewModel(ctx, Chart.Template.ChartArea.AxisY2);
            XAxis = new ChartAxisOptionsViewModel(ctx, Chart.Template.ChartArea.AxisX);
            // Any change to an axis label font, or to the series data-label font, raises
            // ChartChanged with no filtering.
            XAxis.LabelFormat.PropertyChanged += LabelFormat_PropertyChanged;
            YAxis.LabelFormat.PropertyChanged += LabelFormat_PropertyChanged;
            Y2Axis.LabelFormat.PropertyChanged += LabelFormat_PropertyChanged;
            YAxis.Series.LabelFormat.PropertyChanged += LabelFormat_PropertyChanged;

            // Label option changes go through a handler that ignores FormatOverride being switched
            // on.
            XAxis.LabelOptions.PropertyChanged += LabelOptions_PropertyChanged;
            YAxis.LabelOptions.PropertyChanged += LabelOptions_PropertyChanged;
            Y2Axis.LabelOptions.PropertyChanged += LabelOptions_PropertyChanged;

            YAxis.SetupMatchScaleToItems(chart);

            // The Y series handler also keeps Y2's default line border width equal to Y's.
            YAxis.Series.PropertyChanged += Series_PropertyChanged;
            XAxis.PropertyChanged += Axis_PropertyChanged;
            YAxis.PropertyChanged += Axis_PropertyChanged;
            Y2Axis.PropertyChanged += Axis_PropertyChanged;

            // Each range view model starts from the chart's current cell. AcceptEdit writes its
            // Range back when UseRange is on and writes null when it is off.
            ColumnOutputRange = new RangeViewModel(ctx, Chart.ColumnOutputCell, false);
            RowOutputRange = new RangeViewModel(ctx, Chart.RowOutputCell, false);
            PageOutputRange = new RangeViewModel(ctx, Chart.PageOutputCell, false);
            SectionOutputRange = new RangeViewModel(ctx, Chart.SectionOutputCell, false);
            LinkToRange = new RangeViewModel(ctx, Chart.LinkToCell, true);
            LinkActivateRange = new RangeViewModel(ctx, Chart.ActivateRangeOnSelection, true);

            // ColumnFormat edits the page title format and RowFormat the section title format.
            // Both raise ChartChanged on any property change, and AcceptEdit also copies
            // ColumnFormat's text alignment back explicitly.
            ColumnFormat = new FontPickerViewModel(ctx, chart.PageTitles.Format);
            RowFormat = new FontPickerViewModel(ctx, chart.SectionTitles.Format);

            ColumnFormat.PropertyChanged += LabelFormat_PropertyChanged;
            RowFormat.PropertyChanged += LabelFormat_PropertyChanged;

            LegendFormat = new FontPickerViewModel(ctx, chart.Template.Legend.Format);
            LegendFormat.PropertyChanged += LabelFormat_PropertyChanged;

            // The Edited event of this child raises ChartChanged.
            SmallMultipleViewModel = new SmallMultipleViewModel(ctx, Chart);
            SmallMultipleViewModel.Edited += SmallMultipleViewModel_Edited;
            SmallMultipleViewModel.PropertyChanged += SmallMultipleViewModel_PropertyChanged;

            // Seeds the remembered legend position from the template, so switching the legend on
            // for the first time restores the position it already had.
            _legendPosition = Chart.Template.Legend.Position;

            TemplateOptions = new ChartTemplateOptionsViewModel(ctx, Chart.Template);

            AreaOptions = new ChartAreaOptionsViewModel(ctx, Chart.Template.ChartArea);
            // Background grid colour changes are filtered like the reference range: switching
            // UseRange on or editing the address alone raises nothing.
            AreaOptions.BackColorGrid.PropertyChanged += AreaOptionsBackColorGrid_PropertyChanged;

            // Both the collection's own properties and the properties of each overlay route into
            // the same handler, which passes on everything except selection changes.
            OverlayCollectionViewModel = new OverlayCollectionViewModel(ctx, Chart);
            OverlayCollectionViewModel.PropertyChanged += OverlayCollectionViewModel_PropertyChanged;
            OverlayCollectionViewModel.OverlayPropertyChanged += OverlayCollectionViewModel_PropertyChanged;

            SmallMultipleEditorViewModel = new SmallMultipleEditorViewModel(ctx, Chart);
            SmallMultipleEditorViewModel.PropertyChanged += SmallMultipleEditorViewModel_PropertyChanged;

            // RefLine edits the reference series template and ReferenceRange its values; both
            // share the filtering handler subscribed below.
            RefLine = new ChartSeriesOptionsViewModel(ctx, Chart.ReferenceInfo.Template);
            ReferenceRange = new RangeViewModel(ctx, Chart.ReferenceInfo.Values, false);
            // Assigned through the property, so RefOnTop raises its notifications here during
            // construction.
            RefOnTop = Chart.ReferenceInfo.OnTop;

            ReferenceRange.PropertyChanged += ReferenceRange_PropertyChanged;
            RefLine.PropertyChanged += ReferenceRange_PropertyChanged;


            // True when either padding equals 15. For example, X = 15 and Y = 1 gives true, and
            // AcceptEdit then writes 15 to both paddings; if neither is 15, both become 1 on
            // accept.
            SpaceCharts = (Chart.XChartAreaPaddingPx == 15 ||
                                Chart.YChartAreaPaddingPx == 15);
            LegendWidth = Chart.Template.Legend.Width;
            LegendHeight = Chart.Template.Legend.Height;

            // Walks every value of the permissions enum and builds a view model only for the
            // values that have display text.
            var smallMultiplePermissions = System.Enum.GetValues(typeof(SmallMultiplePermissions));
            SmallMultiplePermissions = new ObservableCollectionEx<SmcPermissionViewModel>();
            foreach (SmallMultiplePermissions k in smallMultiplePermissions)
            {
                var key = "SmallMultiplePermissions" + k.ToString();
                var permission = TextResources.GetString(key);
                // A lookup that returns the key itself counts as having no text. That permission
                // is not listed, and AcceptEdit therefore leaves its IsAllowed entry unchanged.
                if (permission != key)
                {
                    SmallMultiplePermissions.Add(new SmcPermissionViewModel(_ctx, k, Chart.Permissions.IsAllowed[k], permission));
                }
            }

            // Report options exist only for charts with a report; CancelEdit and AcceptEdit call
            // them through ?. for that reason.
            if (Chart.Report != null)
            {
                ReportOptions = new SmallMultipleReportOptionsViewModel(_ctx, Chart);
            }
    
            // IsCubeBased also requires a non-null report, so Chart.Report.Connection can be read
            // safely inside this block.
            if (IsCubeBased)
            {
                Connections = new ObservableCollection<ConnectionViewModelBase>(_ctx.Workbook.Connections.Select(c => new MultiDimensionalConnectionViewModel(_ctx, c)));
                // Picks the workbook connection that matches the report's connection by
                // EqualsAndSameId. It stays null when none matches, and AcceptEdit then keeps the
                // report's connection.
                SmcConnection = Connections.FirstOrDefault(c => (c.Connection as TalmeVio.Data.Connection)?.EqualsAndSameId(Chart.Report.Connection) == true);
            }


            // The hint is edited as a variable, possibly from a range, and read back with
            // GetVariable in AcceptEdit.
            DefaultGeocodeingHint = new StringRangeViewModel(_ctx, Chart.JsOptions.DefaultGeocodeingHint, isVariable:true);

            // Takes the first business chart part, which may be null. BusinessChartPart is
            // assigned on every path, so which series panel is shown depends on
            // BusinessPartVisibility.
            var businessChart = Chart.BusinessChart.Parts.FirstOrDefault();
            BusinessChartPart = new BusinessChartPartViewModel(Context, Chart, businessChart);
            // The change handler is attached only when the business part is visible at
            // construction; otherwise edits to that part raise no ChartChanged.
            if (BusinessChartPart.BusinessPartVisibility)
            {
                BusinessChartPart.PropertyChanged += BusinessChartPart_PropertyChanged;
            }

            // Colour setting changes raise ChartChanged, except a change of the selected series.
            SmallMultipleColourSettings = new SmallMultipleColourSettingsViewModel(Context, Chart);
            SmallMultipleColourSettings.PropertyChanged += SmallMultipleColourSettings_PropertyChanged;

            // Must be created before PopulateChartMembers, because building series and data point
            // view models calls Controller.FindOrCreateTuple.
            Controller = new SmallMultipleChartController(DataEngine, Workbook, Chart);

            // Fills Series, DataPointSeries and Categories and selects the first series and the
            // "All" data point entry.
            PopulateChartMembers();

            // Trendlines must be built before the first one can be selected below.
            GetTrendlines();

            if (Trendlines.Count > 0)
            {
                SelectedTrendline =  Trendlines[0];
            }

            AddTrendline = new RelayCommand(_ => OnAddTrendline());
            DeleteTrendline = new RelayCommand(_ => OnDeleteTrendline());

            // A chart that already has HTML tooltip text opens with HTML mode on. Without this,
            // AcceptEdit would clear that text because IsTooltipHtml defaults to false.
            if (!string.IsNullOrEmpty(ToolTipHtml))
            {
                IsTooltipHtml = true;
            }
        }

        /// <summary>
        /// Raised after almost every edit that changes how the chart looks, with no detail about
        /// what changed.
        /// </summary>
        public event EventHandler ChartChanged;

        void OnChartChanged()
        {
            ChartChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised when DesignElement changes, before the UiProps notifications are sent.
        /// </summary>
        public event EventHandler DesignElementChanged;

        void OnDesignElementChanged()
        {
            DesignElementChanged?.Invoke(this, EventArgs.Empty);
        }

        void AreaOptionsBackColorGrid_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Turning UseRange on before an address is set, and the bare AddressEdited notice, are
            // ignored; every other change, including turning UseRange off, raises ChartChanged.
            if ((e.PropertyName == "UseRange" && ((RangeViewModel)sender).UseRange) ||
                (e.PropertyName == "AddressEdited"))
            {
                return;
            }
            OnChartChanged();
        }

        void SmallMultipleEditorViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnChartChanged();
        }

        void OverlayCollectionViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Selecting another overlay does not change the chart, so only the selection
            // properties are filtered out.
            if (e.PropertyName != "SelectedOverlay" && e.PropertyName != "HasSelectedOverlay")
            {
                OnChartChanged();
            }
        }

        void SmallMultipleViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
          
        }

        /// <summary>
        /// Designer use only
        /// </summary>
        public SmallMultiplePropertiesViewModel(ApplicationContext ctx,
            SmallMultipleChart chart, SmallMultipleChartController controller)
            : this(ctx, chart)
        {
            // Runs after the main constructor, so the tuples created there by PopulateChartMembers
            // came from the controller built in that constructor; only later calls use the one
            // passed in.
            Controller = controller;
        }

        void SelectedTrendline_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnChartChanged();
        }

        void CustomSeries_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnChartChanged();
        }

        void ReferenceRange_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Same filter as the background grid handler: switching the range on or editing its
            // address alone does not raise ChartChanged.
            if ((e.PropertyName == "UseRange" && ((RangeViewModel)sender).UseRange) ||
                (e.PropertyName == "AddressEdited"))
            {
                return;
            }
            OnChartChanged();
        }

        void Axis_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Switching the interval from automatic to manual is ignored; a manual interval value
            // arrives as a separate change.
            if (e.PropertyName == "IsIntervalAuto" && !((ChartAxisOptionsViewModel)sender).IsIntervalAuto)
            {
                return;
            }
            OnChartChanged();
        }

        void LabelFormat_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnChartChanged();
        }

        void LabelOptions_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Turning the format override on raises nothing; turning it off, or any other option,
            // raises ChartChanged.
            if (e.PropertyName == "FormatOverride" && ((ChartLabelOptionsViewModel)sender).FormatOverride)
            {
                return;
            }

            OnChartChanged();
        }

        void SmallMultipleViewModel_Edited(object sender, EventArgs e)
        {
            OnChartChanged();
        }

        void LegendFormat_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnChartChanged();
        }

        void Series_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The default line border width is edited only on Y and copied to Y2 here, so both
            // series templates stay equal.
            if (e.PropertyName == "DefaultLineBorderWidth")
            {
                Y2Axis.Series.DefaultLineBorderWidth = YAxis.Series.DefaultLineBorderWidth;
            }
            // Raises Series so views bound to it re-read the series settings.
            OnPropertyChanged("Series");
            OnChartChanged();
        }

        void SmallMultipleColourSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Changing which series is selected in the colour settings does not alter the chart.
            if (e.PropertyName == "SelectedSeries")
            {
                return;
            }
            OnPropertyChanged("SmallMultipleColourSettings");
            OnChartChanged();
        }

        void BusinessChartPart_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // As with colour settings, only a change of the business part's selected series is
            // ignored.
            if (e.PropertyName == "SelectedSeries")
            {
                return;
            }
            OnPropertyChanged("BusinessChartPart");
            OnChartChanged();
        }

        /// <summary>
        /// Re-reads sizes for the currently selected element after it has been resized elsewhere.
        /// For Legend it copies the template's width and height into the edited fields; for
        /// ColumnTitle it copies Chart.TitleHeightPx into TitleHeightPx; for the axes it only
        /// raises notifications. Other elements do nothing.
        /// </summary>
        public void ResizeDesignElement()
        {
            switch(DesignElement)
            {
                case ChartDesignElements.XAxis:
                    OnPropertyChanged("XAxisTextHeightPx");
                    OnPropertyChanged("XAxis");
                    break;
                case ChartDesignElements.YAxis:
                    OnPropertyChanged("YAxisTextWidthPx");
                    break;
                case ChartDesignElements.Legend:
                    LegendWidth = Chart.Template.Legend.Width;
                    LegendHeight = Chart.Template.Legend.Height;
                    OnPropertyChanged("IsLegendAutoLayout");
                    break;
                case ChartDesignElements.ColumnTitle:
                    TitleHeightPx = Chart.TitleHeightPx;
                    break;
                case ChartDesignElements.Y2Axis:
                    OnPropertyChanged("Y2AxisTextWidthPx");
                    break;
            }
        }

        public ConnectionViewModelBase SmcConnection
        {
            get { return _smcConnection; }
            // Raises a notification only when the reference changes.
            set
            {
                if (_smcConnection != value)
                {
                    _smcConnection = value;
                    OnPropertyChanged("SmcConnection");
                }
            }
        }

        /// <summary>
        /// Null unless the chart is cube-based.
        /// </summary>
        public ObservableCollection<ConnectionViewModelBase> Connections { get; private set; }

        public ReportOptionsViewModel ReportOptions { get; private set; }

        /// <summary>
        /// Joins the names of the listed permissions with single spaces into one text string.
        /// </summary>
        public string PermissionsForSearch
        {
            get
            {
                return string.Join(" ", SmallMultiplePermissions.Select(p => p.Name));
            }
        }

        public ObservableCollectionEx<SmcPermissionViewModel> SmallMultiplePermissions { get; private set; }

        // Cancellation and Acceptance of changes //

        public override void CancelEdit()
        {
            // Reverts the base store first, then each child. The output and reference ranges,
            // palette, legend size, spacing, permissions and trendlines have no CancelEdit call
            // here.
            base.CancelEdit();

            YAxis.CancelEdit();
            Y2Axis.CancelEdit();
            XAxis.CancelEdit();
            ColumnFormat.CancelEdit();
            RowFormat.CancelEdit();
            LegendFormat.CancelEdit();
            TemplateOptions.CancelEdit();
            AreaOptions.CancelEdit();
            RefLine.CancelEdit();
            ReportOptions?.CancelEdit();
        }

        // Acceptance //

        public override void AcceptEdit()
        {
            // Commits the base store first, so the paging values and other GetValue/SetValue
            // settings reach the chart before the children are committed.
            base.AcceptEdit();

            // HTML tooltip text survives only while HTML mode is on; otherwise it is cleared on
            // both series templates through the property.
            if (!IsTooltipHtml)
            {
                ToolTipHtml = null;
            }

            YAxis.AcceptEdit();
            Y2Axis.AcceptEdit();
            XAxis.AcceptEdit();
            ColumnFormat.AcceptEdit();
            RowFormat.AcceptEdit();
            LegendFormat.AcceptEdit();
            TemplateOptions.AcceptEdit();
            AreaOptions.AcceptEdit();
            RefLine.AcceptEdit();
            ReportOptions?.AcceptEdit();
            // Only the currently selected trendline is asked to accept its edits.
            SelectedTrendline?.AcceptEdit();

            // The column title alignment is copied onto the chart's page title format explicitly.
            Chart.PageTitles.Format.TextAlignment = ColumnFormat.Format.TextAlignment;

            // The template's colours are replaced, not merged. A null palette leaves the template
            // with no series colours.
            Chart.Template.SeriesColors.Clear();

            if (ColourPalette != null)
            {
                Chart.Template.SeriesColors.AddRange(ColourPalette);
            }

            // Each output and link range follows one rule: use its Range when UseRange is on,
            // otherwise store null.
            if (ColumnOutputRange.UseRange)
            {
                Chart.ColumnOutputCell = ColumnOutputRange.Range;
            }
            else
            {
                Chart.ColumnOutputCell = null;
            }
            if (RowOutputRange.UseRange)
            {
                Chart.RowOutputCell = RowOutputRange.Range;
            }
            else
            {
                Chart.RowOutputCell = null;
            }
            if (PageOutputRange.UseRange)
            {
                Chart.PageOutputCell = PageOutputRange.Range;
            }
            else
            {
                Chart.PageOutputCell = null;
            }
            if (SectionOutputRange.UseRange)
            {
                Chart.SectionOutputCell = SectionOutputRange.Range;
            }
            else
            {
                Chart.SectionOutputCell = null;
            }
            if (LinkToRange.UseRange)
            {
                Chart.LinkToCell = LinkToRange.Range;
            }
            else
            {
                Chart.LinkToCell = null;
            }
            if (LinkActivateRange.UseRange)
            {
                Chart.ActivateRangeOnSelection = LinkActivateRange.Range;
            }
            else
            {
                Chart.ActivateRangeOnSelection = null;
            }


            // The reference values follow the same rule, and then the on-top flag is written.
            if (ReferenceRange.UseRange)
            {
                Chart.ReferenceInfo.Values = ReferenceRange.Range;
            }
            else
            {
                Chart.ReferenceInfo.Values = null;
            }
            Chart.ReferenceInfo.OnTop = RefOnTop;

            Chart.Template.Legend.Width = LegendWidth;
            Chart.Template.Legend.Height = LegendHeight;
            // Both paddings get the same value: 15 when SpaceCharts is on and 1 when it is off.
            Chart.XChartAreaPaddingPx =
                    Chart.YChartAreaPaddingPx = SpaceCharts ? 15 : 1;


            // Writes back every listed permission; permissions without display text were never
            // listed and keep their stored value.
            foreach (var per in SmallMultiplePermissions)
            {
                Chart.Permissions.IsAllowed[per.SmallMultiplePermission] = per.Permission;
            }

            // Changes the connection only for cube charts with a chosen connection that differs
            // from the current one, then rebuilds the report so it uses the new connection.
            if (this.IsCubeBased && this.SmcConnection != null && !Chart.Report.Connection.EqualsAndSameId(SmcConnection.Connection as Data.Connection))
            {
                Chart.Report.Connection = (Data.Connection)this.SmcConnection.Connection;
                DataEngine.RebuildReport(Chart.Report);
            }

            // Passes the X axis line colour to the section colours through a semantic axis built
            // over the template with an empty string array and the chart's customised tuples.
            var semanticAxis = new SemanticAxisViewModel(Context, Chart.Template, new string[] { }, Chart.CustomisedTuples);
            semanticAxis.UpdateSectionColours(XAxis.LineColor);

            // Runs after YAxis and Y2Axis have accepted, so Y's label formats overwrite Y2's
            // before the chart is stored.
            CopyCommonSettings(YAxis, Y2Axis);

            Chart.JsOptions.DefaultGeocodeingHint = DefaultGeocodeingHint.GetVariable();

            // If any label format properites have been edited, then switch to the new font handling logic for conversion.
            if (XAxis.LabelFormat.Edited ||
                YAxis.LabelFormat.Edited ||
                YAxis.Series.LabelFormat.Edited)
            {
                // Once set here, the flag is never cleared by this class.
                Chart.UseV10FontSizeConversion = true;
            }

            // Runs last, so the undo history starts from the accepted state.
            Controller.ClearUndoStack();
        }

        /// <summary>
        /// These options must apply to both the Y1 and Y2 axis, any changes 
        /// need applying to both before they're serialized.
        /// </summary>
        void CopyCommonSettings(
            ChartAxisOptionsViewModel src,
            ChartAxisOptionsViewModel dest)
        {
            // Both axes must be AxisWithScaleTemplate; any other axis type makes these casts throw
            // InvalidCastException.
            AxisWithScaleTemplate srcAxis = (AxisWithScaleTemplate)src.Axis;
            AxisWithScaleTemplate destAxis = (AxisWithScaleTemplate)dest.Axis;

            // Copies from src to dest: Y's label style format and series label format overwrite
            // Y2's.
            destAxis.LabelStyle.Format.CopyFrom(srcAxis.LabelStyle.Format);
            destAxis.SeriesTemplate.LabelFormat.CopyFrom(srcAxis.SeriesTemplate.LabelFormat);
        }

        public bool RefOnTop
        {
            get { return _refOnTop; }
            set
            {
                // Raises notifications and ChartChanged only on a real change; the value reaches
                // the chart in AcceptEdit.
                if (RefOnTop != value)
                {
                    _refOnTop = value;
                    OnPropertyChanged("RefOnTop");
                    OnChartChanged();
                }
            }
        }

        /// <summary>
        /// Pretty printing is offered only when the chart's query language is "MDX".
        /// </summary>
        public bool CanPrettyPrint => QueryLanguage == "MDX";

        public bool PrettyPrintEnabled => true;

        public bool PrettyPrint
        {
            get => _prettyPrint;
            set
            {
                // FinalMdx is raised only when CompareAndUpdate reports that the stored value
                // changed.
                if (CompareAndUpdate(ref _prettyPrint, value))
                {
                    OnPropertyChanged(nameof(FinalMdx));
                }
            }
        }
        bool DoPrettyPrint => PrettyPrint;
        /// <summary>
        /// Builds the query text for display. The report is set up by
        /// SmallMultipleChartBuilder.SetupReport, whose callback captures
        /// DataEngine.GetCommandText; the text is then optionally formatted for the query language.
        /// </summary>
        public string FinalMdx
        {
            get
            {
                string result;
                
                try
                {
                    // Starts empty, so a chart without a report shows an empty (or formatted
                    // empty) query.
                    result = "";

                    // Some charts have no report defined.
                    if (Chart.Report != null)
                    {
                        // This will set the report up as required to reproduce the chart
                        new SmallMultipleChartBuilder(Workbook, Chart).SetupReport(DataEngine, () => result = DataEngine.GetCommandText(Chart.Report));
                    }

                    if ( (true == DoPrettyPrint) )
                    {
                        TalmeVio.ViewModel.ViewModels.QueryDisplayFormatter formatter = new QueryDisplayFormatter();
                        result = formatter.FormatForDisplay(result, QueryLanguage);
                    }
                }
                catch (Exception e)
                {
                    // Any failure while building or formatting is shown as the exception's message
                    // instead of query text.
                    result = e.Message;
                }

                return result;
            }
            // Blank setter to make this binding one way only.
            set { }
        }

        public ChartAreaOptionsViewModel AreaOptions { get; private set; }
        public ChartTemplateOptionsViewModel TemplateOptions { get; private set; }

        public RangeViewModel ColumnOutputRange { get; private set; }
        public RangeViewModel RowOutputRange { get; private set; }
        public RangeViewModel PageOutputRange { get; private set; }
        public RangeViewModel SectionOutputRange { get; private set; }
        public RangeViewModel LinkToRange { get; private set; }
        public RangeViewModel LinkActivateRange { get; private set; }
        public RangeViewModel ReferenceRange { get; private set; }
        public FontPickerViewModel ColumnFormat { get; private set; }
        public FontPickerViewModel RowFormat { get; private set; }
        public FontPickerViewModel LegendFormat { get; private set; }
        public SmallMultipleViewModel SmallMultipleViewModel { get; private set; }
        /// <summary>
        /// Only two states exist: Left, or Center for anything else. A stored alignment such as
        /// Right reads as not left and so as centred.
        /// </summary>
        public bool ColumnAlignmentIsLeft
        {
            get { return ColumnFormat.Format.TextAlignment == CellFormat.HorizontalAlignments.Left; }
            set
            {
                if(value != ColumnAlignmentIsLeft)
                {
                    // Writes straight to the column format view model; the page titles receive it
                    // in AcceptEdit.
                    ColumnFormat.Format.TextAlignment = value ? CellFormat.HorizontalAlignments.Left : CellFormat.HorizontalAlignments.Center;
                    OnPropertyChanged("ColumnAlignmentIsLeft");
                    OnPropertyChanged("ColumnAlignmentIsCentre");
                    OnChartChanged();
                }
            }
        }
        public bool ColumnAlignmentIsCentre
        {
            get { return ColumnAlignmentIsLeft == false; }
            // Inverse of ColumnAlignmentIsLeft, so setting true here sets Left to false, which
            // stores Center.
            set { ColumnAlignmentIsLeft = value == false; }
        }
        public ChartSeriesOptionsViewModel RefLine { get; private set; }
        public SmallMultipleChart Chart { get; private set; }
        public bool IsCubeBased
        {
            [ExcludeFromCodeCoverage]
            get { return Chart.DataSourceType == DataSourceTypes.Cube && Chart.Report != null; }
        }
        public IEnumerable<ColorPalette> ColourPalettes => ChartBuilder.ColorPalettes;
        /// <summary>
        /// The setter compares list references, so adding or removing colours in the current list
        /// raises no notification or ChartChanged; only assigning a different list does.
        /// </summary>
        public List<Color> ColourPalette
        {
            get { return _colourPalette; }
            set
            {
                if (ColourPalette != value)
                {
                    _colourPalette = value;
                    OnPropertyChanged("ColourPalette");
                    OnChartChanged();
                }
            }
        }
        /// <summary>
        /// The shared series properties read from YAxis.Series and write the same value to both Y
        /// and Y2, so the two axes never get different label or tooltip text through this class.
        /// </summary>
        public string LabelText
        {
            get { return YAxis.Series.LabelText; }
            set
            {
                if (LabelText != value)
                {
                    YAxis.Series.LabelText = Y2Axis.Series.LabelText = value;
                    OnPropertyChanged("LabelText");
                    OnChartChanged();
                }
            }
        }
        public string ToolTipText
        {
            get { return YAxis.Series.ToolTipText; }
            set
            {
                if (ToolTipText != value)
                {
                    YAxis.Series.ToolTipText = Y2Axis.Series.ToolTipText = value;
                    OnPropertyChanged("ToolTipText");
                    OnChartChanged();
                }
            }
        }

        /// <summary>
        /// Switching HTML mode on raises no ChartChanged because the HTML text itself has not
        /// changed; switching it off does, though the HTML text is cleared only in AcceptEdit.
        /// </summary>
        public bool IsTooltipHtml
        {
            get
            {
                return _isTooltipHtml;
            }
            set
            {
                if (IsTooltipHtml != value)
                {
                    _isTooltipHtml = value;
                    OnPropertyChanged("IsTooltipHtml");

                    if (!value)
                    {
                        OnChartChanged();
                    }
                }
            }
        }


        /// <summary>
        /// Written to both series templates, and the constructor reads it to decide the initial
        /// IsTooltipHtml.
        /// </summary>
        public string ToolTipHtml
        {
            get { return YAxis.Series.ToolTipHtml; }
            set
            {
                if (ToolTipHtml != value)
                {
                    YAxis.Series.ToolTipHtml = Y2Axis.Series.ToolTipHtml = value;
                    OnPropertyChanged("ToolTipHtml");
                    OnChartChanged();
                }
            }
        }

        public Color TooltipBackcolour
        {
            get { return YAxis.Series.TooltipBackcolour; }
            set
            {
                if (TooltipBackcolour != value)
                {
                    YAxis.Series.TooltipBackcolour = Y2Axis.Series.TooltipBackcolour = value;
                    OnPropertyChanged("TooltipBackcolour");
                    OnChartChanged();
                }
            }
        }

        public bool LabelVisible
        {
            // Reads true only when both axes show labels. If Y is on and Y2 is off it reads false,
            // and setting it writes the same value to both.
            get { return (YAxis.Series.LabelVisible && Y2Axis.Series.LabelVisible); }
            set
            {
                if (LabelVisible != value)
                {
                    YAxis.Series.LabelVisible = Y2Axis.Series.LabelVisible = value;
                    OnPropertyChanged("LabelVisible");
                    OnChartChanged();
                }
            }
        }
        public bool ToolTipVisible
        {
            get { return (YAxis.Series.ToolTipVisible && Y2Axis.Series.ToolTipVisible); }
            set
            {
                if (ToolTipVisible != value)
                {
                    YAxis.Series.ToolTipVisible = Y2Axis.Series.ToolTipVisible = value;
                    OnPropertyChanged("ToolTipVisible");
                    OnChartChanged();
                }
            }
        }

        public bool StackedTotalLabelVisible
        {
            get { return (YAxis.Series.StackedTotalLabelVisible && Y2Axis.Series.StackedTotalLabelVisible); }
            set
            {
                if (StackedTotalLabelVisible != value)
                {
                    YAxis.Series.StackedTotalLabelVisible = Y2Axis.Series.StackedTotalLabelVisible = value;
                    OnPropertyChanged("StackedTotalLabelVisible");
                    OnChartChanged();
                }
            }
        }

        /// <summary>
        /// The inverse of LabelDisplayOverlap. Setting it goes through that property, which raises
        /// its own notifications and ChartChanged before this setter raises them again.
        /// </summary>
        public bool LabelHideOverlap
        {
            get { return !LabelDisplayOverlap; }
            set
            {
                if (value != LabelHideOverlap)
                {
                    LabelDisplayOverlap = !value;
                    OnPropertyChanged("LabelHideOverlap");
                    OnChartChanged();
                }
            }
        }

        public bool LabelDisplayOverlap
        {
            // Like LabelVisible, the getter combines both axes with AND.
            get { return (YAxis.Series.LabelDisplayOverlap && Y2Axis.Series.LabelDisplayOverlap); }
            set
            {
                if (LabelDisplayOverlap != value)
                {
                    YAxis.Series.LabelDisplayOverlap = Y2Axis.Series.LabelDisplayOverlap = value;
                    OnPropertyChanged("LabelDisplayOverlap");
                    OnChartChanged();
                }
            }
        }
        public LabelDisplaySelectors LabelDisplaySelector
        {
            get { return YAxis.Series.LabelDisplaySelector; }
            set
            {
                if (LabelDisplaySelector != value)
                {
                    YAxis.Series.LabelDisplaySelector = Y2Axis.Series.LabelDisplaySelector = value;
                    OnPropertyChanged("LabelDisplaySelector");
                    OnChartChanged();
                }
            }
        }
        public bool LabelHideNullAndZero
        {
            // Unlike the flags above, the getter reads only YAxis, while the setter still writes
            // both axes.
            get { return (YAxis.Series.LabelHideNullAndZero); }
            set
            {
                if (LabelHideNullAndZero != value)
                {
                    YAxis.Series.LabelHideNullAndZero = Y2Axis.Series.LabelHideNullAndZero = value;
                    OnPropertyChanged("LabelHideNullAndZero");
                    OnChartChanged();
                }
            }
        }

        /// <summary>
        /// Held in the base store and raises no ChartChanged.
        /// </summary>
        public bool UseNewSmallMultiples
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// The paddings and text sizes below all call SetValue and then raise ChartChanged on every
        /// set, even when the value is the same.
        /// </summary>
        public float TopPaddingPx
        {
            get { return GetValue<float>(); }
            set
            {
                SetValue(value);
                OnPropertyChanged("TopPaddingPx");
                OnChartChanged();
            }
        }
        public float BottomPaddingPx
        {
            get { return GetValue<float>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }

        /// <summary>
        /// The height of the column titles, to enable them to be fitted neatly.
        /// </summary>
        public float TitleHeightPx
        {
            get { return GetValue<float>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        public float XAxisTextHeightPx
        {
            get { return GetValue<float>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        public float YAxisTextWidthPx
        {
            get { return GetValue<float>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }

        /// <summary>
        /// On a bar chart the category axis runs vertically, so its text size is the Y axis width;
        /// otherwise it is the X axis height. Chart.Chart being null counts as not a bar chart.
        /// </summary>
        public float CategoryAxisTextHeightPx
        {
            get
            {
                if (Chart.Chart?.IsBar == true)
                {
                    return YAxisTextWidthPx;
                }

                return XAxisTextHeightPx;
            }
            set
            {
                // Skips work when the value is unchanged, then forwards to the underlying X or Y
                // property, which raises ChartChanged itself.
                if (CategoryAxisTextHeightPx != value)
                {
                    if (Chart.Chart?.IsBar == true)
                    {
                        YAxisTextWidthPx = value;
                        return;
                    }

                    XAxisTextHeightPx = value;
                }
            }
        }

        /// <summary>
        /// The mirror of CategoryAxisTextHeightPx: on a bar chart the value axis is X, otherwise Y.
        /// </summary>
        public float ValueAxisTextHeightPx
        {
            get
            {
                if (Chart.Chart?.IsBar == true)
                {
                    return XAxisTextHeightPx;
                }

                return YAxisTextWidthPx;
            }
            set
            {
                if (ValueAxisTextHeightPx != value)
                {
                    if (Chart.Chart?.IsBar == true)
                    {
                        XAxisTextHeightPx = value;
                        return;
                    }

                    YAxisTextWidthPx = value;
                }
            }
        }

        public float Y2AxisTextWidthPx
        {
            get { return GetValue<float>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        /// <summary>
        /// Edited value only; see the field comment for when it reaches the template.
        /// </summary>
        public int LegendWidth
        {
            get { return _legendWidth; }
            set
            {
                if (LegendWidth != value)
                {
                    _legendWidth = value;
                    OnPropertyChanged("LegendWidth");
                    OnChartChanged();
                }
            }
        }
        /// <summary>
        /// Writes to the template's legend at once instead of waiting for AcceptEdit.
        /// </summary>
        public bool IsLegendAutoLayout
        {
            get { return Chart.Template.Legend.AutoLayout; }
            set
            {
                if (value != IsLegendAutoLayout)
                {
                    Chart.Template.Legend.AutoLayout = value;
                    OnPropertyChanged("IsLegendAutoLayout");
                    OnChartChanged();
                }
            }
        }

        /// <summary>
        /// Edited value only; AcceptEdit turns it into the two chart paddings.
        /// </summary>
        public bool SpaceCharts
        {
            get { return _spaceCharts; }
            set
            {
                if (SpaceCharts != value)
                {
                    _spaceCharts = value;
                    OnPropertyChanged("SpaceCharts");
                    OnChartChanged();
                }
            }
        }

        public int LegendHeight
        {
            get { return _legendHeight; }
            set
            {
                if (LegendHeight != value)
                {
                    _legendHeight = value;
                    OnPropertyChanged("LegendHeight");
                    OnChartChanged();
                }
            }
        }

        /// <summary>
        /// Goes through TrySetValue, so the column axis paging flag changes on the chart at once,
        /// and ChartChanged follows.
        /// </summary>
        public bool HasMaxColumnCount
        {
            get { return GetValue<bool>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        /// <summary>
        /// Stored on the chart as a new IntVariable wrapping the number, which replaces any
        /// variable that was there before.
        /// </summary>
        public int MaxColumnCount
        {
            get { return GetValue<int>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        public bool WrapChartAreasAutoArrange
        {
            get { return GetValue<bool>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        public bool CommonScaleYAxes
        {
            get { return GetValue<bool>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        public bool HasMaxRowCount
        {
            get { return GetValue<bool>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        public int MaxRowCount
        {
            get { return GetValue<int>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        public bool ColourByCategory
        {
            get { return GetValue<bool>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        public bool UseCubeFormats
        {
            get { return GetValue<bool>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        public bool UseBusinessRules
        {
            get { return GetValue<bool>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        /// <summary>
        /// Title and the settings that follow up to BlankValueHandling are held in the base store
        /// and raise no ChartChanged.
        /// </summary>
        public string Title
        {
            get { return GetValue<string>(); }
            set
            {
                SetValue(value);
            }
        }
        public bool ClearOutputCellsWithNoSelections
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        public MemberSelectedOutputTypes OutputType
        {
            get { return GetValue<MemberSelectedOutputTypes>(); }
            set { SetValue(value); }
        }
        public FloatingObjectPlacement Placement
        {
            get { return GetValue<FloatingObjectPlacement>(); }
            set { SetValue(value); }
        }
        public bool DisplayBackForwardControls
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        public bool ShowClearSelection
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        public bool EnableFastChartTypes
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        public DisplayBlanksType BlankValueHandling
        {
            get { return GetValue<DisplayBlanksType>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }
        public bool ShowSeriesOnAllAreas
        {
            get { return GetValue<bool>(); }
            set
            {
                SetValue(value);
                OnChartChanged();
            }
        }

        #region Axes

        public ChartAxisOptionsViewModel YAxis { get; private set; }
        public ChartAxisOptionsViewModel Y2Axis { get; private set; }
        public ChartAxisOptionsViewModel XAxis { get; private set; }

        /// <summary>
        /// On a bar chart the categories run along Y, so the Y axis options are returned; otherwise
        /// X. Null Chart.Chart counts as not a bar chart.
        /// </summary>
        public ChartAxisOptionsViewModel CategoryAxis
        {
            get
            {
                if (Chart.Chart?.IsBar == true)
                {
                    return YAxis;
                }

                return XAxis;
            }
        }

        public ChartAxisOptionsViewModel ValueAxis
        {
            get
            {
                if (Chart.Chart?.IsBar == true)
                {
                    return XAxis;
                }

                return YAxis;
            }
        }

        /// <summary>
        /// Reads the X axis colour but writes all three axes, so after a set the three always
        /// match.
        /// </summary>
        public Color AxesLineColor
        {
            get { return XAxis.LineColor; }
            set
            {
                XAxis.LineColor = YAxis.LineColor = Y2Axis.LineColor = value;
            }
        }
        #endregion

        /// <summary>
        /// Supplies the stored chart value for the four paging properties until the user edits
        /// them. After an edit, or for any other name, it returns false.
        /// </summary>
        protected override bool TryGetValue(string property, out object result)
        {
            result = null;
            if (!HasEdited(property))
            {
                switch (property)
                {
                    case "HasMaxColumnCount":
                        result = Chart.ChartAreaColumnAxis.Paging.Enabled;
                        return true;
                    case "MaxColumnCount":
                        // Reads the number out of the page size variable; only the value is shown,
                        // not the variable itself.
                        result = Chart.ChartAreaColumnAxis.Paging.PageSize.Value;
                        return true;
                    case "HasMaxRowCount":
                        result = Chart.ChartAreaRowAxis.Paging.Enabled;
                        return true;
                    case "MaxRowCount":
                        result = Chart.ChartAreaRowAxis.Paging.PageSize.Value;
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes paging values to the chart immediately, with no check on whether they were
        /// edited; false means the name is not one of these four.
        /// </summary>
        protected override bool TrySetValue(string property, object value)
        {
            switch (property)
            {
                case "HasMaxColumnCount":
                    Chart.ChartAreaColumnAxis.Paging.Enabled = (bool)value;
                    return true;
                case "MaxColumnCount":
                    Chart.ChartAreaColumnAxis.Paging.PageSize = new IntVariable((int)value);
                    return true;
                case "HasMaxRowCount":
                    Chart.ChartAreaRowAxis.Paging.Enabled = (bool)value;
                    return true;
                case "MaxRowCount":
                    Chart.ChartAreaRowAxis.Paging.PageSize = new IntVariable((int)value);
                    return true;
            }
            return false;
        }

        public bool ActiveCellTrackingOnMembers
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Writes straight to the chart and raises ChartChanged only on a real change.
        /// </summary>
        public bool DisplayMeasureLabels
        {
            get
            {
                return Chart.DisplayMeasureLabels;
            }
            set
            {
                if (value != DisplayMeasureLabels)
                {
                    Chart.DisplayMeasureLabels = value;
                    OnPropertyChanged("DisplayMeasureLabels");
                    OnChartChanged();
                }
            }
        }

        /// <summary>
        /// Raises the three derived zoom flags together with ZoomMode, because each is computed
        /// from it.
        /// </summary>
        public SmallMultipleChart.JavascriptChartOptions.ZoomModes ZoomMode
        {
            get
            {
                return Chart.JsOptions.ZoomMode;
            }

            set
            {
                if (ZoomMode != value)
                {
                    Chart.JsOptions.ZoomMode = value;
                    OnPropertyChanged("ZoomMode");
                    OnPropertyChanged("HasZoomArea");
                    OnPropertyChanged("IsZoomSlider");
                    OnPropertyChanged("IsZoomMiniChart");

                    // Switching to Slider always resets the zoom area height to 50, overwriting
                    // any height set earlier; MiniChart keeps the current height.
                    if (ZoomMode == SmallMultipleChart.JavascriptChartOptions.ZoomModes.Slider)
                    {
                        ZoomAreaHeight = 50;
                    }
                }
            }
        }

        /// <summary>
        /// A zoom area exists only for the Slider and MiniChart modes.
        /// </summary>
        public bool HasZoomArea => ZoomMode == SmallMultipleChart.JavascriptChartOptions.ZoomModes.Slider || ZoomMode == SmallMultipleChart.JavascriptChartOptions.ZoomModes.MiniChart;

        public bool IsZoomSlider => ZoomMode == SmallMultipleChart.JavascriptChartOptions.ZoomModes.Slider;

        public bool IsZoomMiniChart => ZoomMode == SmallMultipleChart.JavascriptChartOptions.ZoomModes.MiniChart;

        /// <summary>
        /// The JavaScript options below write to Chart.JsOptions at once and raise only their own
        /// notification, not ChartChanged.
        /// </summary>
        public int ZoomAreaHeight
        {
            get
            {
                return Chart.JsOptions.ZoomAreaHeight;
            }

            set
            {
                if (ZoomAreaHeight != value)
                {
                    Chart.JsOptions.ZoomAreaHeight = value;
                    OnPropertyChanged("ZoomAreaHeight");
                }
            }
        }

        public bool ZoomOnSlide
        {
            get
            {
                return Chart.JsOptions.ZoomOnSlide;
            }

            set
            {
                if (ZoomOnSlide != value)
                {
                    Chart.JsOptions.ZoomOnSlide = value;
                    OnPropertyChanged("ZoomOnSlide");
                }
            }
        }


        public bool ZoomOnCharts
        {
            get
            {
                return Chart.JsOptions.ZoomOnCharts;
            }

            set
            {
                if (ZoomOnCharts != value)
                {
                    Chart.JsOptions.ZoomOnCharts = value;
                    OnPropertyChanged("ZoomOnCharts");
                }
            }
        }

        /// <summary>
        /// True maps to the User zoom mode and false to Auto.
        /// </summary>
        public bool ZoomValueForCategories
        {
            get
            {
                return Chart.JsOptions.CategoryValueZoomMode == SmallMultipleChart.JavascriptChartOptions.CategoryValueZoomModes.User;
            }

            set
            {
                if (value != ZoomValueForCategories)
                {
                    Chart.JsOptions.CategoryValueZoomMode = value
                        ? SmallMultipleChart.JavascriptChartOptions.CategoryValueZoomModes.User
                        : SmallMultipleChart.JavascriptChartOptions.CategoryValueZoomModes.Auto;
                    OnPropertyChanged("ZoomValueForCategories");
                }
            }
        }

        public bool ShowZoomReset
        {
            get
            {
                return Chart.JsOptions.ShowZoomReset;
            }

            set
            {
                if (ShowZoomReset != value)
                {
                    Chart.JsOptions.ShowZoomReset = value;
                    OnPropertyChanged("ShowZoomReset");
                }
            }
        }

        public bool AnimateNewData
        {
            get
            {
                return Chart.JsOptions.AnimateNewData;
            }

            set
            {
                if (AnimateNewData != value)
                {
                    Chart.JsOptions.AnimateNewData = value;
                    OnPropertyChanged("AnimateNewData");
                }
            }
        }

        public bool SyncPointsByCategory
        {
            get
            {
                return Chart.JsOptions.SyncPointsByCategory;
            }

            set
            {
                if (SyncPointsByCategory != value)
                {
                    Chart.JsOptions.SyncPointsByCategory = value;
                    OnPropertyChanged("SyncPointsByCategory");
                }
            }
        }

        /// <summary>
        /// The chart stores milliseconds as an int and this property shows seconds as a decimal:
        /// 1500 ms reads as 1.5.
        /// </summary>
        public decimal AnimationDuration
        {
            get
            {
                return Chart.JsOptions.AnimationDuration / 1000M;
            }

            set
            {
                // Truncates to whole milliseconds, so 1.2345 seconds is stored as 1234.
                int newDuration = (int)(value * 1000);

                if (AnimationDuration != newDuration)
                {
                    Chart.JsOptions.AnimationDuration = newDuration;
                    OnPropertyChanged("AnimationDuration");
                }
            }
        }

        public bool UseDrilledParentAsGeocodeingHint
        {
            get
            {
                return Chart.JsOptions.UseDrilledParentAsGeocodeingHint;
            }

            set
            {
                if (UseDrilledParentAsGeocodeingHint != value)
                {
                    Chart.JsOptions.UseDrilledParentAsGeocodeingHint = value;
                    OnPropertyChanged("UseDrilledParentAsGeocodeingHint");
                }
            }
        }

        public StringRangeViewModel DefaultGeocodeingHint { get; private set; }

        public BusinessChartPartViewModel BusinessChartPart { get; private set; }
        public SmallMultipleColourSettingsViewModel SmallMultipleColourSettings { get; private set; }

        /// <summary>
        /// Tests only that the business part view model exists.
        /// </summary>
        public bool IsBusinessChart => BusinessChartPart != null;

        public bool IsMap => Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.Map;

        /// <summary>
        /// Reads Parts[0], which throws if a WaterfallBar chart has no business chart parts; the
        /// &amp;&amp; keeps other chart types from reading it.
        /// </summary>
        public bool IsBusinessWaterfall =>
            Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.WaterfallBar
            && Chart.BusinessChart.Parts[0].ChartType == TalmeVio.Model.BusinessChartPart.ChartTypes.Waterfall;

        public bool IsBusinessWaterfallCategoryComparison =>
            Chart.CustomChartType == SmallMultipleChart.CustomChartTypes.WaterfallBar
            && Chart.BusinessChart.Parts[0].ChartType == TalmeVio.Model.BusinessChartPart.ChartTypes.WaterfallCategoryComparison;

        /// <summary>
        /// Changing the element runs three steps in order: for overlay elements, make sure an
        /// overlay of the right kind is selected; raise DesignElementChanged; then raise every name
        /// in UiProps so all option panels recompute their visibility.
        /// </summary>
        public ChartDesignElements DesignElement
        {
            get { return _designElement; }
            set
            {
                if (_designElement != value)
                {
                    _designElement = value;
                    // Keeps the current selection if it is already a line; otherwise selects the
                    // first line, or null when there are none.
                    if (_designElement == ChartDesignElements.Line)
                    {

                        if (OverlayCollectionViewModel.SelectedOverlay == null || !(OverlayCollectionViewModel.SelectedOverlay.Overlay is SmallMultipleChart.Line))
                        {
                            OverlayCollectionViewModel.SelectedOverlay = OverlayCollectionViewModel.Lines.FirstOrDefault();
                        }
                    }
                    // The same rule for overlay labels, choosing the first label.
                    if (_designElement == ChartDesignElements.OverlayLabel)
                    {
                        if (OverlayCollectionViewModel.SelectedOverlay == null || !(OverlayCollectionViewModel.SelectedOverlay.Overlay is SmallMultipleChart.Label))
                        {
                            OverlayCollectionViewModel.SelectedOverlay = OverlayCollectionViewModel.Labels.FirstOrDefault();
                        }
                    }
                    OnDesignElementChanged();
                    foreach (var prop in this.UiProps)
                    {
                        OnPropertyChanged(prop);
                    }
                }
            }
        }

        /// <summary>
        /// Built once from ChartDesignElement.Elements() and grouped by each element's GroupName
        /// for the picker.
        /// </summary>
        public ListCollectionView DesignElements
        {
            get
            {
                if (_designElements == null)
                {
                    _designElements = new ListCollectionView(ChartDesignElement.Elements());
                    _designElements.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
                }
                return _designElements;
            }
        }

        /// <summary>
        /// Elements that have a font: legend, the two title kinds, the two axes and data labels.
        /// </summary>
        public bool IsFontOptionsVisible => DesignElement == ChartDesignElements.Legend ||
                    DesignElement == ChartDesignElements.ColumnTitle ||
                    DesignElement == ChartDesignElements.RowTitle ||
                    DesignElement == ChartDesignElements.XAxis ||
                    DesignElement == ChartDesignElements.YAxis ||
                    DesignElement == ChartDesignElements.Label;

        /// <summary>
        /// Elements that show an on/off toggle, which is bound through DesignElementEnabled.
        /// </summary>
        public bool IsChartElementToggleVisible => DesignElement == ChartDesignElements.Legend ||
                    DesignElement == ChartDesignElements.XAxis ||
                    DesignElement == ChartDesignElements.YAxis ||
                    DesignElement == ChartDesignElements.Label ||
                    DesignElement == ChartDesignElements.Tooltip ||
                    DesignElement == ChartDesignElements.ReferenceRange;

        /// <summary>
        /// Reports whether the selected element is switched on. Elements without a toggle always
        /// read true.
        /// </summary>
        public bool DesignElementEnabled
        {
            get
            {
                switch (DesignElement)
                {
                    case ChartDesignElements.Legend:
                        // The legend is on unless the small multiple view model reports no legend
                        // type.
                        return !SmallMultipleViewModel.IsLegendNone;
                    case ChartDesignElements.Label:
                        return LabelVisible;
                    case ChartDesignElements.Tooltip:
                        return ToolTipVisible;
                    case ChartDesignElements.ReferenceRange:
                        return Chart.ReferenceInfo.Visible;
                    case ChartDesignElements.XAxis:
                        return XAxis.LabelFormat.Visible;
                    case ChartDesignElements.YAxis:
                        return YAxis.LabelFormat.Visible;
                    case ChartDesignElements.Y2Axis:
                        return Y2Axis.LabelFormat.Visible;
                    default:
                        return true;
                }
            }
            set
            {
                // Acts only when the value differs from what the getter reports.
                if (value != DesignElementEnabled)
                {
                    switch (DesignElement)
                    {
                        case ChartDesignElements.Legend:
                            if (value)
                            {
                                // Switching the legend on restores the position saved when it was
                                // switched off.
                                SmallMultipleViewModel.OnLegendType(value, _legendPosition);
                            }
                            else
                            {
                                // Saves the current position before hiding, because hiding passes
                                // Positions.Middle.
                                _legendPosition = Chart.Template.Legend.Position;
                                SmallMultipleViewModel.OnLegendType(value, Positions.Middle);
                            }
                            break;
                        case ChartDesignElements.Label:
                            LabelVisible = value;
                            break;
                        case ChartDesignElements.Tooltip:
                            ToolTipVisible = value;
                            break;
                        case ChartDesignElements.ReferenceRange:
                            // Sets the chart's visibility flag and the range's UseRange together.
                            Chart.ReferenceInfo.Visible = value;
                            ReferenceRange.UseRange = value;
                            break;
                        case ChartDesignElements.XAxis:
                            // Switching the X axis labels on sets 21 px of text height on non-bar
                            // charts and turns on auto layout; switching them off turns off auto
                            // layout and zeroes the size on that axis's side, the Y width for bar
                            // charts or the X height otherwise.
                            if (value)
                            {
                                if (Chart.Chart.IsBar == false)
                                {
                                    XAxisTextHeightPx = 21f;
                                }
                                XAxis.LabelOptions.AutoLayout = true;
                            }
                            else
                            {
                                XAxis.LabelOptions.AutoLayout = false;
                                if (Chart.Chart.IsBar == true)
                                {
                                    YAxisTextWidthPx = 0f;
                                }
                                else
                                {
                                    XAxisTextHeightPx = 0f;
                                }
                            }
                            XAxis.LabelFormat.Visible = value;
                            break;
                        case ChartDesignElements.YAxis:
                            // For the Y axis the sizes swap: on a bar chart it drives the X text
                            // height (21 px on, 0 off), otherwise the Y text width (51 px on, 0
                            // off).
                            if (value)
                            {
                                if (Chart.Chart.IsBar == true)
                                {
                                    XAxisTextHeightPx = 21f;
                                }
                                else
                                {
                                    YAxisTextWidthPx = 51f;
                                }
                            }
                            else
                            {
                                if (Chart.Chart.IsBar == true)
                                {
                                    XAxisTextHeightPx = 0f;
                                }
                                else
                                {
                                    YAxisTextWidthPx = 0f;
                                }
                            }
                            YAxis.LabelFormat.Visible = value;
                            break;
                        case ChartDesignElements.Y2Axis:
                            // The Y2 axis has no bar case: 52 px when on, 0 when off.
                            if (value)
                            {
                                Y2AxisTextWidthPx = 52f;
                            }
                            else
                            {
                                Y2AxisTextWidthPx = 0f;
                            }
                            Y2Axis.LabelFormat.Visible = value;
                            break;
                    }
                }
                // Raised on every set, even when nothing changed, so the toggle snaps back to the
                // real state.
                OnPropertyChanged("DesignElementEnabled");
            }
        }

        public bool IsChartOptionsVisible => DesignElement == ChartDesignElements.None;

        /// <summary>
        /// Layout options show for the whole chart and for the legend, axis and column title
        /// elements.
        /// </summary>
        public bool IsLayoutOptionsVisible => DesignElement == ChartDesignElements.None ||
                                    DesignElement == ChartDesignElements.Legend ||
                                    DesignElement == ChartDesignElements.XAxis ||
                                    DesignElement == ChartDesignElements.YAxis ||
                                    DesignElement == ChartDesignElements.Y2Axis ||
                                    DesignElement == ChartDesignElements.ColumnTitle;

        public bool IsLegendOptionsVisible => DesignElement == ChartDesignElements.Legend;

        public bool IsColumnTitleOptionsVisible => DesignElement == ChartDesignElements.ColumnTitle;

        /// <summary>
        /// Returns the font editor for the selected element; any element without its own font,
        /// including None, gets the legend format.
        /// </summary>
        public FontPickerViewModel ActiveFormat
        {
            get
            {
                switch (DesignElement)
                {
                    case ChartDesignElements.ColumnTitle: return ColumnFormat;
                    case ChartDesignElements.RowTitle: return RowFormat;
                    case ChartDesignElements.XAxis: return XAxis.LabelFormat;
                    case ChartDesignElements.YAxis: return YAxis.LabelFormat;
                    case ChartDesignElements.Y2Axis: return Y2Axis.LabelFormat;
                    case ChartDesignElements.Label: return YAxis.Series.LabelFormat;
                    default:
                        return LegendFormat;
                }
            }
        }

        public bool IsValueAxisOptionsVisible => DesignElement == ChartDesignElements.YAxis;

        public bool IsY2AxisOptionsVisible => DesignElement == ChartDesignElements.Y2Axis;

        public bool IsCategoryAxisOptionsVisible => DesignElement == ChartDesignElements.XAxis;

        public bool IsRowOptionsVisible => DesignElement == ChartDesignElements.RowTitle;

        /// <summary>
        /// ColumnTitle maps to the X axis options, RowTitle to Y and Y2Axis to Y2; any other
        /// element gives null, so bindings must allow it.
        /// </summary>
        public ChartAxisOptionsViewModel ActiveTitle
        {
            get
            {
                switch (DesignElement)
                {
                    case ChartDesignElements.ColumnTitle: return XAxis;
                    case ChartDesignElements.RowTitle: return YAxis;
                    case ChartDesignElements.Y2Axis: return Y2Axis;
                    default:
                        return null;
                }
            }
        }

        public bool IsTitleOptionsVisible => DesignElement == ChartDesignElements.ColumnTitle || DesignElement == ChartDesignElements.RowTitle || DesignElement == ChartDesignElements.Y2Axis;

        public bool IsDataLabelsOptionsVisible => DesignElement == ChartDesignElements.Label;

        public bool IsTooltipOptionsVisible => DesignElement == ChartDesignElements.Tooltip;

        public bool IsReferenceRangeOptionsVisible => DesignElement == ChartDesignElements.ReferenceRange;

        /// <summary>
        /// Shows the plain series panel unless the business part is visible;
        /// IsBusinessChartSeriesOptionsVisible is the exact complement for the Series element.
        /// </summary>
        public bool IsSeriesOptionsVisible => DesignElement == ChartDesignElements.Series && (!IsBusinessChart || !BusinessChartPart.BusinessPartVisibility);

        public bool IsBusinessChartSeriesOptionsVisible => DesignElement == ChartDesignElements.Series && IsBusinessChart && BusinessChartPart.BusinessPartVisibility;

        /// <summary>
        /// Controller for the small multiple chart.
        /// </summary>
        public SmallMultipleChartController Controller { get; set; }

        /// <summary>
        /// The currently selected series for custom data point generation.
        /// </summary>
        public CustomSeriesTemplateViewModel SelectedSeries
        {
            get
            {
                // Falls back to the first series, or null when Series is empty.
                return _selectedSeries ?? Series.FirstOrDefault();
            }
            set
            {
                if (_selectedSeries != value)
                {
                    _selectedSeries = value;
                    OnPropertyChanged("SelectedSeries");
                }
            }
        }

        /// <summary>
        /// Replaced with a new list by each PopulateChartMembers call; the getter never returns
        /// null after construction.
        /// </summary>
        public List<CustomSeriesTemplateViewModel> Series { get; private set; }
        public bool HasSeries => Series.Count > 0;
        public List<KeyValuePair<string, string>> DataPointSeries { get; private set; }

        void PopulateChartMembers()
        {
            // All three lists are rebuilt from scratch, then their notifications are raised so
            // bindings pick up the new instances.
            DataPointSeries = new List<KeyValuePair<string, string>>();
            Series = new List<CustomSeriesTemplateViewModel>();
            Categories = new List<KeyValuePair<string, string>>();
            // Entry 0 of DataPointSeries is "All" with a null key, which
            // SetCustomDataPointTemplate reads as "no series member".
            DataPointSeries.Add(new KeyValuePair<string, string>(null, TextResources.GetString("All")));

            GetChartMembers(1, DataPointSeries);  // Product (multiple)
            GetChartMembersViewModel(1, Series);  // Product (multiple)
            GetChartMembers(0, Categories);  // Time

            OnPropertyChanged("Series");
            OnPropertyChanged("HasSeries");
            OnPropertyChanged("DataPointSeries");
            OnPropertyChanged("Categories");

            // Selecting index 0 builds CustomDataPoint for the "All" entry; with no series,
            // CustomDataPoint stays unset until an index setter runs.
            if (Series.Count > 0)
            {
                SelectedSeries = Series[0];
                SelectedDataPointSeriesIndex = 0;
            }
        }

        /// <summary>
        /// Flattens every layer of the given member type into key/value pairs of unique name and
        /// caption, layer by layer. For example, layers [A, B] and [C] give A, B, C.
        /// </summary>
        void GetChartMembers(int type, List<KeyValuePair<string, string>> list)
        {
            // A chart with no retrieved members, or no entry for this type, adds nothing.
            var members = Chart.RetrievedMembers?[type];

            if (members != null)
            {
                for (int i = 0; i < members.Count; i++)
                {
                    for (int j = 0; j < members[i].Count; j++)
                    {
                        list.Add(new KeyValuePair<string, string>(members[i][j].UniqueName, members[i][j].Caption));
                    }
                }
            }
        }

        /// <summary>
        /// Builds one series view model per position in the first layer by combining the member at
        /// that position from every layer. Each layer is expected to have at least as many members
        /// as the first.
        /// </summary>
        void GetChartMembersViewModel(int type, List<CustomSeriesTemplateViewModel> list)
        {
            var members = Chart.RetrievedMembers?[type];

            if (members != null && members.Count > 0) // the first element layer
            {
                for (int i = 0; i < members[0].Count; i++) // the nested list (members)
                {
                    var uns = new List<string>();
                    var captions = "";
                    var sep = "";

                    for (int j = 0; j < members.Count; j++) // the separate layers each outer element is, e.g. time, geography etc
                    {
                        var m = members[j][i];
                        uns.Add(m.UniqueName);
                        // Captions are joined with ", ", so positions holding "2019" and "Bikes"
                        // give "2019, Bikes".
                        captions += sep + m.Caption;
                        sep = ", ";
                    }

                    // A combination with any null unique name gets no view model and is skipped.
                    if (!uns.Any(un => un == null))
                    {
                        // The controller returns the customised tuple for these unique names,
                        // creating it if needed; it is given an empty series template when it has
                        // none, so the view model always edits a real template.
                        var tuple = Controller.FindOrCreateTuple(uns);
                        if (tuple.SeriesTemplate == null)
                        {
                            tuple.SeriesTemplate = new CustomSeriesTemplate();
                        }
                        var tuplesvm = new CustomSeriesTemplateViewModel(_ctx, captions, Chart, tuple.SeriesTemplate, tuple, SmallMultipleChart.CustomisedTuple.Types.Series);
                        tuplesvm.PropertyChanged += CustomSeries_PropertyChanged;
                        list.Add(tuplesvm);
                    }
                }
            }
        }

        public List<KeyValuePair<string, string>> Categories { get; private set; }

        public int SelectedCategoryIndex
        {
            get
            {
                return _selectedCategoryIndex;
            }
            set
            {
                // A same-index set still rebuilds when CustomDataPoint does not exist yet;
                // negative indexes are ignored.
                if (_selectedCategoryIndex != value || CustomDataPoint == null)
                {
                    if (value >= 0)
                    {
                        _selectedCategoryIndex = value;
                        SetCustomDataPointTemplate();
                    }
                }
            }
        }

        public int SelectedDataPointSeriesIndex
        {
            get
            {
                return _selectedDataPointSeriesIndex;
            }
            set
            {
                // The same rule as SelectedCategoryIndex, without the negative-index check.
                if (_selectedDataPointSeriesIndex != value || CustomDataPoint == null)
                {
                    _selectedDataPointSeriesIndex = value;
                    SetCustomDataPointTemplate();
                }
            }
        }

        /// <summary>
        /// Finds or creates the data point tuple for the selected category and series, and wraps it
        /// in a new CustomDataPoint view model.
        /// </summary>
        void SetCustomDataPointTemplate()
        {
            int[] uids;

            // Index 0 is 'All' for the second set (product by default).
            if (DataPointSeries[SelectedDataPointSeriesIndex].Key == null)
            {
                // The "All" entry keys the data point by category only.
                uids = new int[] { SelectedCategoryIndex };
            }
            else
            {
                // Subtracts one to skip the "All" entry: picking DataPointSeries index 3 with
                // category 2 gives uids {2, 2}.
                uids = new int[] { SelectedCategoryIndex, SelectedDataPointSeriesIndex - 1 };
            }

            // Uses the index-based overload with the DataPoint tuple type, unlike the series
            // tuples, which are found by unique names.
            var datapoint = Controller.FindOrCreateTuple(uids, SmallMultipleChart.CustomisedTuple.Types.DataPoint);
            if (datapoint.SeriesTemplate == null)
            {
                datapoint.SeriesTemplate = new CustomSeriesTemplate();
            }
            // The view model is captioned with the chosen DataPointSeries caption, and its changes
            // raise ChartChanged through the shared handler.
            CustomDataPoint = new CustomSeriesTemplateViewModel(_ctx, DataPointSeries[SelectedDataPointSeriesIndex].Value, Chart, datapoint.SeriesTemplate, datapoint, SmallMultipleChart.CustomisedTuple.Types.DataPoint);
            CustomDataPoint.PropertyChanged += CustomSeries_PropertyChanged;
            OnPropertyChanged("CustomDataPoint");
        }

        public CustomSeriesTemplateViewModel CustomDataPoint { get; private set; }
        public bool IsDataPointOptionsVisible => DesignElement == ChartDesignElements.DataPoint;

        /// <summary>
        /// Chart type options appear only for the whole chart, and only when at least one of the
        /// column, line, bubble or marker size groups applies.
        /// </summary>
        public bool IsChartTypeOptionsVisible => IsChartOptionsVisible && (IsColumnOptionsVisible || IsLineOptionsVisible || IsBubbleOptionsVisible || IsMarkerSizeOptionsVisible);

        /// <summary>
        /// Column options cover stacked, 100 % stacked and plain columns and bars.
        /// </summary>
        public bool IsColumnOptionsVisible => YAxis.Series.Type == SeriesChartType.StackedColumn ||
                    YAxis.Series.Type == SeriesChartType.StackedColumn100 ||
                    YAxis.Series.Type == SeriesChartType.StackedBar100 ||
                    YAxis.Series.Type == SeriesChartType.StackedBar ||
                    YAxis.Series.Type == SeriesChartType.Bar ||
                    YAxis.Series.Type == SeriesChartType.Column;

        /// <summary>
        /// A plain line counts here only when it has no extended marker style; area and spline
        /// types always count.
        /// </summary>
        public bool IsLineOptionsVisible => (YAxis.Series.Type == SeriesChartType.Line && Chart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.None) ||
                    YAxis.Series.Type == SeriesChartType.Area ||
                    YAxis.Series.Type == SeriesChartType.Spline ||
                    YAxis.Series.Type == SeriesChartType.SplineArea ||
                    YAxis.Series.Type == SeriesChartType.StackedArea ||
                    YAxis.Series.Type == SeriesChartType.StackedArea100;

        /// <summary>
        /// Bubbles are point series whose extended marker style is Bubble.
        /// </summary>
        public bool IsBubbleOptionsVisible => YAxis.Series.Type == SeriesChartType.Point && Chart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.Bubble;

        /// <summary>
        /// Marker size applies to points, to any line-like type accepted above and to every plain
        /// line.
        /// </summary>
        public bool IsMarkerSizeOptionsVisible => YAxis.Series.Type == SeriesChartType.Point || IsLineOptionsVisible || YAxis.Series.Type == SeriesChartType.Line;

        /// <summary>
        /// Marker style is offered only when no extended marker style is set.
        /// </summary>
        public bool IsMarkerStyleOptionsVisible => IsMarkerSizeOptionsVisible && Chart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.None;

        #region Trend Lines

        public bool IsTrendlineOptionsVisible => DesignElement == ChartDesignElements.Trendline;

        public ObservableCollectionEx<TrendlineViewModel> Trendlines { get; set; }

        /// <summary>
        /// Rebuilds the whole Trendlines collection from the chart's trendlines, so existing
        /// TrendlineViewModel instances, including the selected one, are no longer in it until
        /// SelectedTrendline is set again.
        /// </summary>
        internal void GetTrendlines()
        {
            // Each DropDown entry consists of a Key (Unique Names) and Value (captions) seperated by commas
            // e.g. '[Geography].[World].[North America].[United States],[Product].[Total Head Count]'
            //      'United States, Total Head Count'
            // but for a single series, this is just the single unique name / caption that is displayed.

            var trendDropDownEntries = GetSeriesInfo();

            // Every trendline view model receives the same list of series entries.
            Trendlines = new ObservableCollectionEx<TrendlineViewModel>(Chart.Trendlines.Select(t => new TrendlineViewModel(Context, t, trendDropDownEntries)));
            OnPropertyChanged("Trendlines");
        }

        /// <summary>
        /// Counts the collection built by GetTrendlines, so it reflects the chart's trendlines as
        /// of the last rebuild.
        /// </summary>
        public bool HasTrendlines => Trendlines.Count > 0;

        public TrendlineViewModel SelectedTrendline
        {
            get
            {
                return _selectedTrendline;
            }

            set
            {
                // Attaches the change handler to each newly selected trendline, so its edits raise
                // ChartChanged.
                if (_selectedTrendline != value)
                {
                    _selectedTrendline = value;

                    if (_selectedTrendline != null)
                    {
                        _selectedTrendline.PropertyChanged += SelectedTrendline_PropertyChanged;
                    }

                    OnPropertyChanged("SelectedTrendline");
                }
            }
        }

        /// <summary>
        /// Generate a Key-Value pair for each series in the chart.
        /// </summary>
        private List<KeyValuePair<string, string>> GetSeriesInfo()
        {
            List<KeyValuePair<string, string>> serInfo = new List<KeyValuePair<string, string>>();

            // Uses member type 1, the same layers GetChartMembersViewModel combines, so trendline
            // entries line up with the custom series.
            var trendMemb = Chart.RetrievedMembers?[1];

            if (trendMemb != null && trendMemb.Count > 0)
            {
                // Iterate through the elements of the first layer, the members selected for the series generation.
                for (int i = 0; i < trendMemb[0].Count; i++)
                {
                    var capList = "";
                    var capSep = "";
                    var unList = "";
                    var unSep = "";

                    // Iterate through the other layers for the multiple series.
                    for (int j = 0; j < trendMemb.Count; j++)
                    {
                        // Unique names are joined with "," and captions with ", ", giving keys
                        // such as "u1,u2" and values such as "c1, c2".
                        capList += capSep + trendMemb[j][i].Caption;
                        unList += unSep + trendMemb[j][i].UniqueName;
                        capSep = ", ";
                        unSep = ",";
                    }

                    serInfo.Add(new KeyValuePair<string, string>(unList, capList));
                }
            }

            return serInfo;
        }

        public ICommand AddTrendline { get; set; }

        private void OnAddTrendline()
        {
            // The caption is built from the "All" and "Trend" text resources joined by a space.
            Trendline newLine = new Trendline
            {
                Caption = TextResources.GetString("All") + " " + TextResources.GetString("Trend"),
            };

            Chart.Trendlines.Add(newLine);
            // Rebuilds the view models so the new trendline appears, then selects it; it is last
            // because Chart.Trendlines.Add appended it.
            GetTrendlines();

            SelectedTrendline = Trendlines[Trendlines.Count - 1];
            OnPropertyChanged("HasTrendlines");
        }

        public ICommand DeleteTrendline { get; set; }

        private void OnDeleteTrendline()
        {
            if (SelectedTrendline != null)
            {
                // Nothing is removed unless the user answers Yes.
                var result = MessageBox.Show(
                    TextResources.GetString("deleteTrendlineCheck"),
                    TextResources.GetString("deleteTrendline"),
                    MessageBoxButton.YesNo);

                if (result == MessageBoxResult.Yes)
                {
                    var linesToDel = SelectedTrendline.Trendline;
                    // The position is read before the rebuild, because afterwards
                    // SelectedTrendline is no longer in Trendlines.
                    var indexToDel = Trendlines.IndexOf(SelectedTrendline);

                    Chart.Trendlines.Remove(linesToDel);

                    GetTrendlines();
                    if (Trendlines.Count > 0)
                    {
                        // select the previous item
                        SelectedTrendline = Trendlines[indexToDel == 0 ? 0 : indexToDel - 1];
                    }

                    // Raised whether or not any trendlines remain, so the panel can hide when the
                    // last one is gone.
                    OnPropertyChanged("HasTrendlines");
                }
            }
        }

        #endregion


        #region Overlay lines or labels

        /// <summary>
        /// Overlay line options show for the Line element only, and overlay label options for
        /// OverlayLabel only.
        /// </summary>
        public bool IsOverlayLineOptionsVisible
        {
            get
            {
                return this.DesignElement == ChartDesignElements.Line;
            }
        }

        public bool IsOverlayLabelOptionsVisible
        {
            get
            {
                return this.DesignElement == ChartDesignElements.OverlayLabel;
            }
        }

        public bool IsOverlayOptionsVisible => IsOverlayLabelOptionsVisible || IsOverlayLineOptionsVisible;

        public OverlayCollectionViewModel OverlayCollectionViewModel { get; set; }

        /// <summary>
        /// Checks labels when the label element is selected and lines in every other case,
        /// including elements that are not overlays.
        /// </summary>
        public bool HasOverlays => IsOverlayLabelOptionsVisible ? OverlayCollectionViewModel.HasLabels : OverlayCollectionViewModel.HasLines;

        public bool IsOverlayTitleOptionsVisible => this.DesignElement == ChartDesignElements.OverlayTitle;

        public SmallMultipleEditorViewModel SmallMultipleEditorViewModel { get; set; }

        /// <summary>
        /// X axis options need both an XY chart and the X axis element.
        /// </summary>
        public bool IsXAxisOptionsVisible => Chart.IsXYChart && DesignElement == ChartDesignElements.XAxis;

        /// <summary>
        /// Drilling options need the category axis element, a business waterfall chart and a
        /// cube-based report.
        /// </summary>
        public bool IsDrillingOptionsVisible => IsCategoryAxisOptionsVisible && IsBusinessWaterfall && IsCubeBased;

        /// <summary>
        /// Category alignment is offered only for bar charts; this reads Chart.Chart without a null
        /// check.
        /// </summary>
        public bool IsCategoryAlignmentOptionsVisible => IsCategoryAxisOptionsVisible && Chart.Chart.IsBar;

        #endregion

        #region UI Driven updates from non-overlay sub-editors

        /// <summary>
        /// Any update from a sub-editor raises ChartChanged; the changed object is not inspected.
        /// </summary>
        public void ObjectUpdated(object changed)
        {
            OnChartChanged();
        }

        #endregion
        /// <summary>
        /// Switches the design element to match the overlay type, rebuilds the overlay list and
        /// selects the overlay with the same Guid. This replaces any first-of-kind selection the
        /// DesignElement setter made.
        /// </summary>
        public void ObjectSelected(object selected)
        {
            if (selected is SmallMultipleChart.Overlay)
            {
                SmallMultipleChart.Overlay ol = (SmallMultipleChart.Overlay)selected;

                if (ol is SmallMultipleChart.Line)
                {
                    this.DesignElement = ChartDesignElements.Line;
                }
                else if (ol is SmallMultipleChart.Label)
                {
                    this.DesignElement = ChartDesignElements.OverlayLabel;
                }

                // Rebuilding first lets an overlay that was just added to the chart be found by
                // the Guid search below.
                OverlayCollectionViewModel.GetAllOverlays(); //update to include new overlay

                var searchGuid = OverlayCollectionViewModel.AllOverlays.FirstOrDefault(x => x.Overlay.Guid == ol.Guid);
                // If no overlay has that Guid, the earlier selection stays as it is.
                if (searchGuid != null)
                {
                    OverlayCollectionViewModel.SelectedOverlay = searchGuid;

                }
            }
        }

        /// <summary>
        /// The query language is taken from the chart's connection type, and its caption is looked
        /// up from that language name.
        /// </summary>
        public string QueryLanguage => ConnectionTypeViewModel.GetQueryLanguage(Chart);
        public string QueryLanguageCaption => GetString(QueryLanguage);

        /// <summary>
        /// Report options for a small multiple chart. Drillable attribute paths are configured on
        /// the chart's controller as well as on the report.
        /// </summary>
        private class SmallMultipleReportOptionsViewModel : ReportOptionsViewModel
        {
            private SmallMultipleChart _smc;

            public SmallMultipleReportOptionsViewModel(ApplicationContext ctx, SmallMultipleChart smc) : base(ctx, smc.Report)
            {
                _smc = smc;
            }

            protected override void ConfigureForDrillableAttributePaths(bool useDrillableAttrs)
            {
                // The chart controller is configured first and the base report options afterwards.
                new SmallMultipleChartController(this.DataEngine, this.Workbook, _smc).ConfigureForDrillableAttributePaths(useDrillableAttrs);
                base.ConfigureForDrillableAttributePaths(useDrillableAttrs);
            }
        }
    }

    /// <summary>
    /// The overlays (labels and lines) drawn over a small multiple chart: the list to pick from, the
    /// picked one, and commands that add and delete them. Edits go straight to the chart's overlays.
    /// </summary>
    public class OverlayCollectionViewModel : ViewModelBase
    {
        private readonly SmallMultipleChart _chart;
        private OverlayViewModel _selectedOverlay;

        /// <summary>
        /// Commands are created before the first list build. Adding an overlay names it after the
        /// first unused number, and delete is enabled only while something is selected.
        /// </summary>
        public OverlayCollectionViewModel(ApplicationContext ctx, SmallMultipleChart chart) : base(ctx)
        {
            _chart = chart;
            AddLabel = new RelayCommand(_ => Add(new SmallMultipleChart.Label { Name = GetNewName("Label") }));
            AddLine = new RelayCommand(_ => Add(new SmallMultipleChart.Line { Name = GetNewName("Line") }));
            // The second delegate is the command's can-execute check, so delete is unavailable
            // while SelectedOverlay is null.
            DeleteSelectedOverlay = new RelayCommand(_ => DeleteSelected(), _ => SelectedOverlay != null);
            GetAllOverlays();
        }

        /// <summary>
        /// Raised when a property of any overlay changes.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler OverlayPropertyChanged;

        /// <summary>
        /// The same collection instance is kept for the object's lifetime; GetAllOverlays empties
        /// and refills it.
        /// </summary>
        public ObservableCollection<OverlayViewModel> AllOverlays { get; } = new ObservableCollection<OverlayViewModel>();

        /// <summary>
        /// Both filters are re-evaluated on every read, so they always reflect the current
        /// AllOverlays.
        /// </summary>
        public IEnumerable<OverlayViewModel> Labels => AllOverlays.Where(o => o.Overlay is SmallMultipleChart.Label);

        public IEnumerable<OverlayViewModel> Lines => AllOverlays.Where(o => o.Overlay is SmallMultipleChart.Line);

        public bool HasLabels => Labels.Any();

        public bool HasLines => Lines.Any();

        public OverlayViewModel SelectedOverlay
        {
            get => _selectedOverlay;
            set
            {
                // Raises HasSelectedOverlay along with SelectedOverlay, because the former is
                // computed from the latter.
                if (_selectedOverlay != value)
                {
                    _selectedOverlay = value;
                    OnPropertyChanged(nameof(SelectedOverlay));
                    OnPropertyChanged(nameof(HasSelectedOverlay));
                }
            }
        }

        public bool HasSelectedOverlay => SelectedOverlay != null;

        public ICommand AddLabel { get; }

        public ICommand AddLine { get; }

        public ICommand DeleteSelectedOverlay { get; }

        /// <summary>
        /// Builds the list again from the chart's overlays; the selection is kept when its overlay
        /// is still there.
        /// </summary>
        public void GetAllOverlays()
        {
            // Remembers the model object, not the old view model, so the selection can be matched
            // after the view models are rebuilt.
            var selected = SelectedOverlay?.Overlay;
            // Detaches the old view models first, so they stop forwarding changes through
            // OverlayPropertyChanged once they leave the list.
            foreach (var o in AllOverlays)
                o.PropertyChanged -= Overlay_PropertyChanged;
            AllOverlays.Clear();
            foreach (var overlay in _chart.Overlays)
            {
                var vm = new OverlayViewModel(Context, overlay);
                vm.PropertyChanged += Overlay_PropertyChanged;
                AllOverlays.Add(vm);
            }
            // Reselects the view model that wraps the same overlay, or clears the selection if it
            // was removed.
            SelectedOverlay = AllOverlays.FirstOrDefault(o => o.Overlay == selected);
            OnPropertyChanged(nameof(AllOverlays));
            OnPropertyChanged(nameof(Labels));
            OnPropertyChanged(nameof(Lines));
            OnPropertyChanged(nameof(HasLabels));
            OnPropertyChanged(nameof(HasLines));
        }

        private void Overlay_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OverlayPropertyChanged?.Invoke(sender, e);
        }

        private string GetNewName(string kind)
        {
            int n = 1;
            while (_chart.Overlays.Any(o => o.Name == kind + " " + n))
                n++;
            return kind + " " + n;
        }

        private void Add(SmallMultipleChart.Overlay overlay)
        {
            // Adds to the chart first, then rebuilds and selects the new overlay's view model.
            _chart.Overlays.Add(overlay);
            GetAllOverlays();
            SelectedOverlay = AllOverlays.FirstOrDefault(o => o.Overlay == overlay);
        }

        private void DeleteSelected()
        {
            if (SelectedOverlay == null)
                return;
            _chart.Overlays.Remove(SelectedOverlay.Overlay);
            // Clears the selection before rebuilding so that GetAllOverlays has nothing to
            // reselect.
            SelectedOverlay = null;
            GetAllOverlays();
        }
    }

    /// <summary>
    /// One overlay of a small multiple chart: a label at one position or a line between two, with
    /// its text, text format and alignment, and the line's colour, width and style.
    /// </summary>
    public class OverlayViewModel : ViewModelBase
    {
        private readonly SmallMultipleChart.Label _label;
        private readonly SmallMultipleChart.Line _line;

        /// <summary>
        /// Works for a label, a line or any other overlay type. Fields that do not apply stay null,
        /// and the line-only properties then return defaults.
        /// </summary>
        public OverlayViewModel(ApplicationContext ctx, SmallMultipleChart.Overlay overlay) : base(ctx)
        {
            Overlay = overlay;
            _label = overlay as SmallMultipleChart.Label;
            _line = overlay as SmallMultipleChart.Line;

            // Starts from the label's or line's text variable, or null for other overlays; edits
            // come back through SetText.
            Text = new StringRangeViewModel(ctx, (IVariable)_label?.Text ?? _line?.Text, true, SetText);
            Text.PropertyChanged += (s, e) => OnPropertyChanged(nameof(Text));

            // A label has one position, a line its start and end in that order, and any other
            // overlay none.
            var positions = _label != null ? new[] { _label.Position }
                : _line != null ? new[] { _line.Start, _line.End }
                : new SmallMultipleChart.Overlay.OverlayPosition[0];
            Positions = positions.Select(p => new OverlayPositionViewModel(ctx, p)).ToList();
            foreach (var p in Positions)
                p.PropertyChanged += (s, e) => OnPropertyChanged(nameof(Positions));

            // An overlay with no format of its own is given a new CellFormat that is not stored on
            // the overlay, so edits to it are not kept on the chart.
            var format = _label?.Format ?? _line?.TextFormat ?? new CellFormat();
            TextFormat = new CellFormatViewModel(ctx, format);
            TextFormat.PropertyChanged += (s, e) => OnPropertyChanged(nameof(TextFormat));
            // The model keeps one text format, which both ends of a line share.
            StartAlignment = new OverlayAlignmentViewModel(ctx, format);
            EndAlignment = new OverlayAlignmentViewModel(ctx, format);
            StartAlignment.PropertyChanged += (s, e) => OnPropertyChanged(nameof(StartAlignment));
            EndAlignment.PropertyChanged += (s, e) => OnPropertyChanged(nameof(EndAlignment));
        }

        public SmallMultipleChart.Overlay Overlay { get; }

        public string Name
        {
            get => Overlay.Name;
            set
            {
                if (Overlay.Name != value)
                {
                    Overlay.Name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public StringRangeViewModel Text { get; }

        private void SetText(IVariable value)
        {
            // Anything that is not a string variable becomes null on the overlay; other overlay
            // types ignore the call.
            var text = value as IVariable<string>;
            if (_label != null)
                _label.Text = text;
            else if (_line != null)
                _line.Text = text;
        }

        /// <summary>
        /// The label's position, or the start and end of the line.
        /// </summary>
        public List<OverlayPositionViewModel> Positions { get; }

        public CellFormatViewModel TextFormat { get; }

        public OverlayAlignmentViewModel StartAlignment { get; }

        public OverlayAlignmentViewModel EndAlignment { get; }

        /// <summary>Only a line has a second end that its text can be aligned to.</summary>
        public bool HasEndAlignment => _line != null;

        /// <summary>Whether a line's text is attached to its start point; always so for a label.</summary>
        public bool IsAlignedToStart
        {
            get => _line?.TextAttachedToStartPoint ?? true;
            set
            {
                // On a label the setter does nothing and raises nothing, so the getter keeps
                // reading true.
                if (_line != null && _line.TextAttachedToStartPoint != value)
                {
                    _line.TextAttachedToStartPoint = value;
                    OnPropertyChanged(nameof(IsAlignedToStart));
                }
            }
        }

        public Color LineColor
        {
            // The line properties read as empty, zero or None for labels, and their setters ignore
            // labels.
            get => _line?.LineColor ?? Color.Empty;
            set
            {
                if (_line != null && _line.LineColor != value)
                {
                    _line.LineColor = value;
                    OnPropertyChanged(nameof(LineColor));
                }
            }
        }

        public int LineWidth
        {
            get => _line?.LineWidth ?? 0;
            set
            {
                if (_line != null && _line.LineWidth != value)
                {
                    _line.LineWidth = value;
                    OnPropertyChanged(nameof(LineWidth));
                }
            }
        }

        public Borders.BorderStyles LineStyle
        {
            get => _line?.LineStyle ?? Borders.BorderStyles.None;
            set
            {
                if (_line != null && _line.LineStyle != value)
                {
                    _line.LineStyle = value;
                    OnPropertyChanged(nameof(LineStyle));
                }
            }
        }

        public bool UseFilterTuple
        {
            // Both flags write straight to the overlay for any overlay type.
            get => Overlay.UseFilterTuple;
            set
            {
                if (Overlay.UseFilterTuple != value)
                {
                    Overlay.UseFilterTuple = value;
                    OnPropertyChanged(nameof(UseFilterTuple));
                }
            }
        }

        public bool UseChartAreaTuple
        {
            get => Overlay.UseChartAreaTuple;
            set
            {
                if (Overlay.UseChartAreaTuple != value)
                {
                    Overlay.UseChartAreaTuple = value;
                    OnPropertyChanged(nameof(UseChartAreaTuple));
                }
            }
        }

        /// <summary>
        /// These return the overlay's own lists, so changes made through them change the overlay
        /// directly.
        /// </summary>
        public List<string> FilterTuple => Overlay.FilterTuple;

        public List<string> ChartAreaTuple => Overlay.ChartAreaTuple;
    }

    /// <summary>
    /// One position of an overlay: a category and a value, each typed or taken from a range.
    /// </summary>
    public class OverlayPositionViewModel : ViewModelBase
    {
        /// <summary>
        /// Each coordinate is edited as a double that can come from a range; edits are written back
        /// to the position through the callbacks.
        /// </summary>
        public OverlayPositionViewModel(ApplicationContext ctx, SmallMultipleChart.Overlay.OverlayPosition position) : base(ctx)
        {
            Position = position;
            // A variable that is not a double variable is stored as null.
            CategoryValue = new DoubleRangeViewModel(ctx, position.Category, true, v => position.Category = v as IVariable<double>);
            ValueValue = new DoubleRangeViewModel(ctx, position.Value, true, v => position.Value = v as IVariable<double>);
            CategoryValue.PropertyChanged += (s, e) => OnPropertyChanged(nameof(CategoryValue));
            ValueValue.PropertyChanged += (s, e) => OnPropertyChanged(nameof(ValueValue));
        }

        public SmallMultipleChart.Overlay.OverlayPosition Position { get; }

        public DoubleRangeViewModel CategoryValue { get; }

        public DoubleRangeViewModel ValueValue { get; }
    }

    /// <summary>
    /// The alignment of an overlay's text, held in its cell format; OnAlignmentChanged tells the
    /// listeners once Format has been changed.
    /// </summary>
    public class OverlayAlignmentViewModel : ViewModelBase
    {
        /// <summary>
        /// Format is passed in by the caller; OverlayViewModel passes the same format to both its
        /// start and end alignments.
        /// </summary>
        public OverlayAlignmentViewModel(ApplicationContext ctx, CellFormat format) : base(ctx)
        {
            Format = format;
        }

        public CellFormat Format { get; }

        public void OnAlignmentChanged()
        {
            OnPropertyChanged(nameof(Format));
        }
    }
}
