using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using Serilog;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;
using TalmeVio.Model.Charting;
using TalmeVio.Model.DataModel;
using TalmeVio.Model.Statistics;
using TalmeVio.Model.Charting.JSCharting;

namespace TalmeVio.Model
{
    /// <summary>
    /// Base class for a Small Multiple Charts (either SVG or JS)
    /// </summary>
    public abstract partial class SmallMultipleChart : SerialisableObject, IRangeDrivenReport, IGuidObject, ILinkedReport, IFloatingObject, IDataSourcedObject, IDisposable
    {
        public const string DefaultToolTip = "%category%\n%value%";
        public const string DefaultScatterToolTip = "%category%\n%valuex% : %value%";
        public const string DefaultBumpToolTip = "%category%\n%value%{0}\n%size%";
        public const string DefaultTableToolTip = "%table%";
        public const string DefaultLabel = "%value%";

        private Guid _guid;
        private OverlayCollection _overlays;
        private bool _isXYChart;
        private bool _hasZValue;

        #region Construction and Destruction
        /// <summary>
        /// Initialises a new instance of a small multiple chart
        /// </summary>
        public SmallMultipleChart()
        {
            // Cube is the default source. GetDrivingRanges and Validate then dereference Report,
            // so a Report must be assigned before either is called.
            DataSourceType = DataSourceTypes.Cube;

            // This goes through the Guid setter while Overlays is still null; the overlays get the
            // guid when they are assigned further down.
            Guid = Guid.NewGuid();

            ValueColorGradient = new ColorGradient();
            CustomisedTuples = new CustomisedTupleCollection(this);

            PageTitles = new ChartAreaTitle("titlepage");
            SectionTitles = new ChartAreaTitle("titlesection");

            Template = new ChartTemplate();

            // When no BusinessChart is registered, BusinessChart stays null. Later code that uses
            // it for business charts then relies on one having been registered.
            ServiceProvider.Current.TryGetInstance(out BusinessChart businessChart);
            if (businessChart != null)
            {
                BusinessChart = businessChart;
                // Chart creation is switched off on the shared business chart; the parts are given
                // this chart's Template just below instead.
                BusinessChart.CreateCharts = false;
                // This must run after Template is created, since each part takes a reference to
                // it.
                BusinessChartPartsChanged();
            }

            CategoryAxis = new Axis(TalmeVio.Data.ReportDefinition.Axes.Rows, "categoryaxis");
            SeriesAxis = new Axis(TalmeVio.Data.ReportDefinition.Axes.Columns, "seriesaxis");
            ChartAreaColumnAxis = new Axis(TalmeVio.Data.ReportDefinition.Axes.Pages, "chartareacolumnaxis");
            ChartAreaRowAxis = new Axis(TalmeVio.Data.ReportDefinition.Axes.Chapters, "chartarearowaxis");
            AnimationAxis = new Axis(TalmeVio.Data.ReportDefinition.Axes.Sections, "animationaxis");

            ChartPanelPadding = new Padding(22, 22, 22, 22);

            HideUnusedPanels = false;

            WrapChartAreasAutoArrange = true;

            Placement = FloatingObjectPlacement.MoveAndSize;
            PrintObject = true;
            DisplayBackForwardControls = true;
            ShowClearSelection = false;

            BlankValueHandling = DisplayBlanksType.Zero;

            DataRangeReadHiddenCells = true;

            MeasureColumns = new MeasureColumnCollection();

            DisplayMeasureLabels = true;

            Trendlines = new TrendlineCollection();

            ReferenceInfo = new ReferenceInformation();

            ClusterInfo = new ClusterInformation();

            // The Overlays setter copies the chart Guid into the collection, so the Guid must
            // already be set.
            Overlays = new OverlayCollection();

            JsOptions = new JavascriptChartOptions();

            // 10px padding each top and bottom by default
            TopPaddingPx = BottomPaddingPx = 10;

            HighlightedDataPoints = new List<DataPointInfo>();
            HighlightedCategories = new List<int>();
            HighlightedSeries = new List<int>();
            HighlightedAreas = new List<string>();

            SelectedMembers = new Dictionary<string, MemberInfoList>();

            ClearOutputCellsWithNoSelections = true;
            OutputType = MemberSelectedOutputTypes.UniqueName;

            // Common scaling is on by default for both axes.
            CommonScaleXAxes = CommonScaleYAxes = true;

            Permissions = new PermissionCollection<SmallMultiplePermissions>();

            ChartTitle = new Charting.JSCharting.Title();

            Footnotes = new FootnoteCollection();

            MemberAliases = new Dictionary<string, string>();

            CustomAreaPositions = new Dictionary<Point, Rectangle>();

            QuickBreakoutDef = new BreakoutDefinition();

            ManualLayouts = new ManualLayoutCollection();

            UseV10FontSizeConversion = false;
        }
        #endregion

        /// <summary>
        /// Gets the map settings for map based custom charts
        /// </summary>
        public MapInformation MapInfo { get; private set; } = new MapInformation();

        public bool HasBeenExecuted { get; set; } = false;

        /// <summary>
        /// Always constructed, as requires the Measure dimension
        /// etc to be known.  If no measures, could be a chart with
        /// no title etc
        /// </summary>
        public Chart Chart { get; protected set; }

        /// <summary>
        /// Gets or sets the caption padding around the chart areas
        /// </summary>
        public Padding ChartPanelPadding { get; set; }

        /// <summary>
        /// When set, unused chart areas will be hidden rather than shwoing an empty area.
        /// This is used in the Marimekko layout.
        /// </summary>
        public bool HideUnusedPanels { get; set; }

        /// <summary>
        /// Gets or sets the guid for the chart that links filtes to it
        /// </summary>
        public Guid Guid
        {
			get { return _guid; }
			set
			{
                _guid = value;
                // The null check is needed because the constructor sets Guid before Overlays
                // exists.
                if (Overlays != null)
                {
                    Overlays.Guid = Guid;
                }
            }
		}

        /// <summary>
        /// Fixed in place, position only, or position and size
        /// </summary>
        public FloatingObjectPlacement Placement { get; set; }

        /// <summary>
        /// Should the chart be included when printing?
        /// </summary>
        public bool PrintObject { get; set; }

        /// <summary>
        /// Is the chart hidden?  Used with filters
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Gets or sets the rectangle that regulates where the chart is
        /// </summary>
        public Rectangle AssociatedRectangle { get; set; }

        /// <summary>
        /// Gets or sets the padding at the top of the graphic in pixels.  will always be at least 10px
        /// </summary>
        public float TopPaddingPx { get; set; }

        /// <summary>
        /// Gets or sets the padding at the bottom of the graphic in pixels.  will always be at least 10px
        /// </summary>
        public float BottomPaddingPx { get; set; }

        /// <summary>
        /// Gets or sets the padding between the top padding and the chart areas in px
        /// </summary>
        public float TitleHeightPx { get; set; }

        /// <summary>
        /// Gets the width in px of the y axis labels that sits left of the chart area
        /// </summary>
        public float YAxisTextWidthPx { get; set; }

        /// <summary>
        /// Gets the width in px of the secondary (right side) y axis labels that sits right of the chart area
        /// </summary>
        public float Y2AxisTextWidthPx { get; set; }

        /// <summary>
        /// Gets the height in px of the x axis labels that sits below the chart area
        /// </summary>
        public float XAxisTextHeightPx { get; set; }

        /// <summary>
        /// Gets the horizontal padding between the chart areas.  usually only used for Profit Wedge charts.
        /// </summary>
        public float XChartAreaPaddingPx { get; set; }

        /// <summary>
        /// Gets the vertical padding between the chart areas.  usually only used for variance plots.
        /// </summary>
        public float YChartAreaPaddingPx { get; set; }

        /// <summary>
        /// Whether to use new Small Multiples code for json charts. Usually set by Template.
        /// </summary>
        public bool UseNewSmallMultiples { get; set; }

        /// <summary>
        /// Gets the name of the Excel <see cref="Shape"/> associated with the user defined text.
        /// </summary>
        public string AssociatedShapeName { get; set; }

        /// <summary>
        /// Gets the the inclusion (true) of the measure label and values in the svg chart render.  for axislineenabled, ensure false.
        /// </summary>
        public bool DisplayMeasureLabels { get; set; }

        /// <summary>
        /// Controls how excel font sizes are converted to svg - pt for >= v10
        /// </summary>
        public bool UseV10FontSizeConversion { get; set; }

        /// <summary>
        /// When true, border widths are set to 0 if the border style is 'None'. .
        /// </summary>
        public bool TurnOffBordersWhenStyleIsNone { get; set; }

        /// <summary>
        /// The default Font at present.  Colors, fonts & sizes etc
        /// </summary>
        public ChartTemplate Template { get; private set; }

        /// <summary>
        /// A BusinessChart, if this is a business chart
        /// </summary>
        public BusinessChart BusinessChart { get; private set; }

        /// <summary>
        /// Called when the business part entries change
        /// </summary>
        private void BusinessChartPartsChanged()
        {
            BusinessChart.Title = Title;

            foreach (var part in BusinessChart.Parts)
            {
                BusinessChartPartsChanged(part);
            }
        }

        /// <summary>
        /// Handles changes to the definition of a businesschart part
        /// </summary>
        /// <param name="part">The part that has been changed</param>
        public void BusinessChartPartsChanged(BusinessChartPart part)
        {
            part.Template = Template;
        }

        /// <summary>
        /// Gets or sets the page titles
        /// </summary>
        public ChartAreaTitle PageTitles { get; private set; }

        /// <summary>
        /// Gets or sets the section titles
        /// </summary>
        public ChartAreaTitle SectionTitles { get; private set; }

        /// <summary>
        /// Contains the customisd tuples used for styling the chart
        /// </summary>
        public CustomisedTupleCollection CustomisedTuples { get; private set; }

        /// <summary>
        /// How are blank report values displayed?
        /// </summary>
        public DisplayBlanksType BlankValueHandling { get; set; }

        /// <summary>
        /// Dialogs and Forms etc aren't supported
        /// </summary>
        public ClientSetCollection ClientSets { get { return null; } }

        /// <summary>
        /// Request whether this can have trendlines
        /// </summary>
        public bool CanHaveTrendlines { get { return CustomChartType == CustomChartTypes.None; } }

        /// <summary>
        /// Gets or sets the trendlines collection
        /// </summary>
        public TrendlineCollection Trendlines { get; set; }

        /// <summary>
        /// Stores the cluster information for the chart type
        /// </summary>
        public ClusterInformation ClusterInfo { get; private set; }

        /// <summary>
        /// Gets or sets the overlays (JS charts only)
        /// </summary>
        public OverlayCollection Overlays
        {
			get { return _overlays; }
			private set
			{ 
				_overlays = value;
                // Assigning a collection also stamps it with the chart's Guid, so overlays built
                // from it share the chart identity.
                if (Overlays != null)
                {
                    Overlays.Guid = Guid;
                }
			}
		}

        /// <summary>
        /// Grouping for all of the js chart options
        /// </summary>
        public JavascriptChartOptions JsOptions { get; private set; }

        /// <summary>
        /// Gets or sets whether to use the web workers to speed up the calculation of the
        /// chart areas in the small multiples
        /// </summary>
        public bool EnableFastChartTypes { get; set; }

        /// <summary>
        /// The report only supports highlighting when the fast chart types is disabled due
        /// to the disposity of small multiple charts in fast rendering.
        /// </summary>
        public bool CanHighlight { get { return !EnableFastChartTypes; } }

        public bool LastChartWasXY { get; set; } = false;

        /// <summary>
        /// Indicates whether the chart is an XY chart
        /// </summary>
        public bool IsXYChart
        {
            get => _isXYChart;
            set {
                // LastChartWasXY is true only straight after a change from XY to non-XY. Any other
                // assignment, including setting false again, clears it.
                if (_isXYChart && value == false)
                {
                    LastChartWasXY = true;
                }
                else
                {
                    LastChartWasXY = false;
                }

                _isXYChart = value;
            }
        }

        /// <summary>
        /// When enabled, a wrapping table of chart areas will be created.  Only supported for JS Charts.
        /// </summary>
        public bool WrapChartAreas { get; set; }

        /// <summary>
        /// Gets or sets the auto arrange setting for wrapped chart areas. Replaces AutoFit and WrapAutoArrange
        /// </summary>
        public bool WrapChartAreasAutoArrange { get; set; }

        /// <summary>
        /// When fixed sizes are required (i.e. HasMaxWidth or HasMaxHeight are true), this is their actual size.
        /// </summary>
        public SizeF? ChartAreasMinSize { get; set; }

        /// <summary>
        /// Are the ChartAreaMinWidth and ChartAreaMinHeight in pixels or %
        /// </summary>
        public bool ChartAreasMinSizeInPx { get; set; }

        /// <summary>
        /// Are the ChartAreaMinWidth and ChartAreaMinHeight per chart or for the whole slide
        /// </summary>
        public bool ChartAreasMinSizePerChart { get; set; }

        /// <summary>
        /// When enabled the charts will display a simple back & forward control (JS charts only)
        /// </summary>
        public bool DisplayBackForwardControls { get; set; }

        /// <summary>
        /// When enabled the charts will display a clear selection control (JS charts only)
        /// </summary>
        public bool ShowClearSelection { get; set; }

        /// <summary>
        /// Uses the cube formats (if possible) for values shown
        /// </summary>
        public bool UseCubeFormats { get; set; }

        /// <summary>
        /// When true, uses the business rules for the y axis maximums minimum
        /// </summary>
        public bool UseBusinessRules { get; set; }

        /// <summary>
        /// Gets whether the zoom area reset is visible.  bit of a kludge
        /// as it requires Jscharts + newsmallmultiples to actually display
        /// a reset, but I couldn't work out how to get it back into the
        /// Javascript to hide the desired reset on each distinct chart.
        /// </summary>
        public bool DisplayZoomReset { get { return UseNewSmallMultiples && JsOptions.ZoomOnCharts && JsOptions.ZoomMode == JavascriptChartOptions.ZoomModes.None; } }

        /// <summary>
        /// Gets the list of highlights currently applied
        /// </summary>
        public List<DataPointInfo> HighlightedDataPoints { get; private set; }

        /// <summary>
        /// Gets the list of highlighted categories
        /// </summary>
        public List<int> HighlightedCategories { get; private set; }

        /// <summary>
        /// Gets the list of highlighted series
        /// </summary>
        public List<int> HighlightedSeries { get; private set; }

        /// <summary>
        /// Gets the list of highlighted areas
        /// </summary>
        public List<string> HighlightedAreas { get; private set; }

        /// <summary>
        /// Gets the small multiple charts permission definitions
        /// </summary>
        public PermissionCollection<SmallMultiplePermissions> Permissions { get; private set; }

        /// <summary>
        /// Gets or sets the list of member aliases used to convert member uniquenames to member friendly names.  JS charts only at the moment.
        /// </summary>
        public Dictionary<string, string> MemberAliases { get; private set; }

        /// <summary>
        /// Gets or sets the quick breakout definition for use with the clicking in the ImageMap
        /// </summary>
        public BreakoutDefinition QuickBreakoutDef { get; private set; }

        /// <summary>
        /// Clears all highlighted series
        /// </summary>
        public void ClearAllHighlights()
        {
            HighlightedDataPoints.Clear();
            HighlightedCategories.Clear();
            HighlightedSeries.Clear();
            HighlightedAreas.Clear();
        }

        /// <summary>
        /// Indicates whether chart area wrapping (horizontal) is possible
        /// </summary>
        public bool CanWrapChartAreas { get { return AxisDefined(ChartAreaColumnAxis) && !AxisDefined(ChartAreaRowAxis); } }

        /// <summary>
        /// Indicates whether the column axis definition is currently wrapping
        /// </summary>
        public bool IsWrappingOn { get { return WrapChartAreas && CanWrapChartAreas; } }

        /// <summary>
        /// When true, results for this series are shown on all relevent chart areas
        /// </summary>
        public bool ShowSeriesOnAllAreas { get; set; }

        /// <summary>
        /// Indicates whether the user is able to specify whether the series is shown on all chart areas
        /// </summary>
        public bool CanShowSeriesOnAllAreas { get { return CanWrapChartAreas && !AxisDefined(SeriesAxis); } }

        /// <summary>
        /// Indicates whether the control is actually showing the series on all chart areas
        /// </summary>
        public bool IsShowingSeriesOnAllAreas { get { return ShowSeriesOnAllAreas && CanShowSeriesOnAllAreas; } }

        /// <summary>
        /// Indicates whether the chart is a line chart (or similar)
        /// </summary>
        public bool IsIntegratedLegendOn
        {
            get
            {
                // Only stacked and line-type charts support the integrated legend, and the legend
                // must sit along the side parallel to the series ends.
                var legend = Template.Legend;

                if (!legend.Enabled || !legend.Integrated) return false;

                switch (Template.ChartArea.AxisY.SeriesTemplate.Type)
                {
                    case SeriesChartType.Line:
                    case SeriesChartType.Spline:
                    case SeriesChartType.StackedColumn:
                    case SeriesChartType.StackedColumn100:
                    case SeriesChartType.StackedArea:
                    case SeriesChartType.StackedArea100:
                        // Line, spline and stacked column or area charts end at the right, so the
                        // legend has to be left or right.
                        return (legend.Position == Positions.Left || legend.Position == Positions.Right);

                    case SeriesChartType.StackedBar:
                    case SeriesChartType.StackedBar100:
                        // Stacked bars run horizontally, so the legend has to be top or bottom.
                        return (legend.Position == Positions.Top || legend.Position == Positions.Bottom);

                    default:     // only enabled on line charts etc
                        return false;
                }
            }
        }

        /// <summary>
        /// The hierarchy for xy & z values
        /// </summary>
        public string XYZHierarchy { get; set; }

        /// <summary>
        /// The series for the chart (usually the categories)
        /// </summary>
        public Axis CategoryAxis { get; private set; }

        /// <summary>
        /// The series for the chart (usually the columns)
        /// </summary>
        public Axis SeriesAxis { get; private set; }

        /// <summary>
        /// The chart areas for the chart (usually the pages)
        /// </summary>
        public Axis ChartAreaColumnAxis { get; private set; }

        /// <summary>
        /// The chart areas for the chart (usually the chapters)
        /// </summary>
        public Axis ChartAreaRowAxis { get; private set; }

        /// <summary>
        /// The animation axis for the chart
        /// </summary>
        public Axis AnimationAxis { get; private set; }

        /// <summary>
        /// The axes that are used
        /// </summary>
        public IEnumerable<Axis> Axes
        {
            get
            {
                yield return CategoryAxis;
                yield return SeriesAxis;
                yield return ChartAreaColumnAxis;
                yield return ChartAreaRowAxis;
                yield return AnimationAxis;
            }
        }

        /// <summary>
        /// The hierarchies
        /// </summary>
        public IEnumerable<string> UsedHierarchies
        {
            get
            {
                // The XYZ hierarchy comes first, followed by the hierarchies of each defined axis
                // in the order Axes gives them.
                if (!XYZHierarchy.IsNullOrEmpty())
                {
                    yield return XYZHierarchy;
                }

                foreach (var axis in Axes)
                {
                    if (AxisDefined(axis))
                    {
                        foreach (var h in axis.Hierarchies)
                        {
                            yield return h;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a value indicating whether the axis actually has hierarchies defined.
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        public static bool AxisDefined(Axis axis)
        {
            // A null list and an empty list both count as undefined.
            return (axis.Hierarchies != null && axis.Hierarchies.Count > 0);
        }

        /// <summary>
        /// Included in the cube reported results
        /// </summary>
        public bool HasZValues
        {
            get 
            {
                return _hasZValue; 
            }
            set
            {
                // While the previous chart was XY, Z values cannot be switched on, which clears
                // leftover Z settings when leaving XY mode.
                if (LastChartWasXY)
                {
                    _hasZValue = false;
                    return;
                }
                _hasZValue = value;
            }
        }

        /// <summary>
        /// Has J/S colouring via Z values
        /// </summary>
        public bool HasZColors { get { return HasZValues && (CustomChartType == CustomChartTypes.None || CustomChartType == CustomChartTypes.Map); } }

        /// <summary>
        /// Indicates whether the chart has tooltips (i.e. there is 1+ members selected on the XYZ dimension
        /// </summary>
        public bool HasTooltips
        {
            get
            {
                Dimension XYZdim;
                // Tooltips need a second member set on the XYZ dimension with at least one
                // selection. The first member set holds the charted values.
                if (!XYZHierarchy.IsNullOrEmpty() && Report != null && Report.TryFindDimension(XYZHierarchy, out XYZdim) && XYZdim.MemberSets.Count > 1 && XYZdim.MemberSets[1].MemberSelections.Count > 0) return true;

                return false;

            }
        }

        /// <summary>
        /// Has XY, Z and/or Tooltips enabled
        /// </summary>
        public bool HasMultipleValues { get { return IsXYChart || HasZValues || HasTooltips; } }

        /// <summary>
        /// Gets or sets whether the Z value min/max value is calculated per chart area
        /// </summary>
        public bool ZValueMinMaxPerChart { get; set; }

        /// <summary>
        /// Controls shading of colors for the J/S charts
        /// </summary>
        public ColorGradient ValueColorGradient { get; private set; }

        /// <summary>
        /// The grid range that will be used for the pivot table if MemberListOutput is not null, otherwise set at runtime
        /// </summary>
        public Report Report { get; set; }

        /// <summary>
        /// Gets or sets whether the chart should use the cached data.  Used with business rules to avoid repeatedly recalculating the data
        /// </summary>
        public bool UseCachedData { get; set; }

        /// <summary>
        /// Gets or sets the cached data
        /// </summary>
        public object CachedData { get; set; }

        public CalculationsCreatedEventArgs CachedCalculations { get; set; }

        /// <summary>
        /// Gets or sets the data source type.
        /// </summary>
        public DataSourceTypes DataSourceType { get; set; }

        /// <summary>
        /// Gets or sets the range that the multiple report results should be drawn from
        /// </summary>
        public Range DataRange { get; set; }

        /// <summary>
        /// Gets or sets whether the datarange has headers.
        /// </summary>
        public bool DataRangeHasHeaders { get { return true; } set { throw new NotImplementedException(); } }

        /// <summary>
        /// Gets or sets whether the datarange should read the values that the user has hidden
        /// </summary>
        public bool DataRangeReadHiddenCells { get; set; }

        /// <summary>
        /// Gets or sets the range used in the calculated data range
        /// </summary>
        public ITableQuery Query { get; set; }

        /// <summary>
        /// Returns the collection of measures used by either DataRange or Query
        /// </summary>
        public MeasureColumnCollection MeasureColumns { get; private set; }

        /// <summary>
        /// Whether SortBy settings are observed or not.  Set to false, if not needed and calculation is slow
        /// </summary>
        public bool SortITableQueryMembers { get; set; }

        /// <summary>
        /// Gets or sets the left position of the associated rectangle
        /// </summary>
        public float Left { get; set; }

        /// <summary>
        /// Gets or sets the top position of the associated rectangle
        /// </summary>
        public float Top { get; set; }

        /// <summary>
        /// Gets or sets the width of the associated rectangle
        /// </summary>
        public float Width { get; set; }

        /// <summary>
        /// Gets or sets the height of the associated rectangle
        /// </summary>
        public float Height { get; set; }

        /// <summary>
        /// Useful when chart rendered over multiple textboxes,and user doesnt desire all to contain 'Empty Range'
        /// </summary>
        public bool ClearOutputCellsWithNoSelections { get; set; }

        /// <summary>
        /// Gets or sets the range for the column selections.
        /// </summary>
        public Range ColumnOutputCell { get; set; }

        /// <summary>
        /// Gets or sets the range for the row selections.
        /// </summary>
        public Range RowOutputCell { get; set; }

        /// <summary>
        /// Gets or sets the range for the page selections.
        /// </summary>
        public Range PageOutputCell { get; set; }

        /// <summary>
        /// Gets or sets the range for the section selections.
        /// </summary>
        public Range SectionOutputCell { get; set; }

        /// <summary>
        /// user-defined link to, and other cells are linktocell.Row + 1, linktocell.Column, etc
        /// </summary>
        public Range LinkToCell { get; set; }

        /// <summary>
        /// If, how and which parts of the Member Name are output to the output range;
        /// </summary>
        /// <remarks>
        /// Currently, only affects Page Selections
        /// </remarks>
        public MemberSelectedOutputTypes OutputType { get; set; }

        /// <summary>
        /// Activate this cell on selection update. User-defined.
        /// </summary>
        public Range ActivateRangeOnSelection { get; set; }

        /// <summary>
        /// Gets whether the chart has any output ranges
        /// </summary>
        public bool HasOutputRange { get { return ColumnOutputCell != null || RowOutputCell != null || PageOutputCell != null || SectionOutputCell != null; } }

        /// <summary>
        /// The final size of the chart areas in the chart
        /// </summary>
        public SizeF ChartAreaSize { get; set; }

        /// <summary>
        /// Applies a common scale to both the X axes
        /// </summary>
        public bool CommonScaleXAxes { get; set; }

        /// <summary>
        /// Applies a common scale to both the Y axes
        /// </summary>
        public bool CommonScaleYAxes { get; set; }

        /// <summary>
        /// Contains the information required to add a reference to the chart
        /// </summary>
        public ReferenceInformation ReferenceInfo { get; set; }

        /// <summary>
        /// The pixel size of the chart grid for all grid based charts
        /// </summary>
        public Size GridSize { get; set; }

        /// <summary>
        /// Calculates list of chart areas and their X locations
        /// </summary>
        public Dictionary<Point, ChartAreaInfo> ChartAreaInfos { get; set; }

        /// <summary>
        /// Calculates list of chart areas and their custom locations
        /// </summary>
        public Dictionary<Point, Rectangle> CustomAreaPositions { get; private set; }

        /// <summary>
        /// The auto/manual layout information
        /// </summary>
        public ManualLayoutCollection ManualLayouts { get; private set; }

        /// <summary>
        /// Used in the rendering of all small multiple charts
        /// </summary>
        public List<string> CategoryNames { get; set; }

        /// <summary>
        /// Used in the rendering of all small multiple charts
        /// </summary>
        public List<string> SeriesNames { get; set; }

        /// <summary>
        /// Used in the rendering of all small multiple charts
        /// </summary>
        public List<string> ChartAreaColumnNames { get; set; }

        /// <summary>
        /// Used in the rendering of all small multiple charts
        /// </summary>
        public List<string> ChartAreaRowNames { get; set; }
        
        /// <summary>
        /// List of members (four of) that can be inserted into text boxes
        /// </summary>
        public RetrievedMembersList RetrievedMembers { get; set; }
        
        /// <summary>
        /// The details of what is to be returned by the query range read
        /// </summary>
        public List<RowsetColumn> QueryColumns { get; set; }

        /// <summary>
        /// Used in the svg rendering of all charts
        /// </summary>
        public Color[] RetrievedLegendColors { get; set; }

        /// <summary>
        /// Used in the svg rendering of all charts
        /// </summary>
        public int[] RetrievedLegendIndexes { get; set; }

        /// <summary>
        /// Used in the svg rendering of all charts
        /// </summary>
        public string[] RetrievedLegendLabels { get; set; }

        /// <summary>
        /// Gets the selected items for each tuple in the chart.  These items are passed to the callback function
        /// </summary>
        public Dictionary<string, MemberInfoList> SelectedMembers { get; private set; }

        /// <summary>
        /// Indicates whether or not there is a user defined caption for this chart
        /// </summary>
        public bool HasUserDefinedCaption { get { return !string.IsNullOrEmpty(Title); } }

        /// <summary>
        /// Gets the caption of the chart
        /// </summary>
        public string Caption { get { return Title; } }

        private string _title;
        /// <summary>
        /// Returns the title of the chart
        /// </summary>
        public string Title { 
            get { return _title; }
            set
            {
                _title = value;
                if (BusinessChart != null)
                {
                    BusinessChart.Title = value;
                }
            }
        }

        /// <summary>
        /// Chart title.  Used in JS (i.e. new small multiples) charts only
        /// </summary>
        public Charting.JSCharting.Title ChartTitle { get; private set; }

        /// <summary>
        /// Footnotes for the chart.  Used in JS (i.e. new small multiples) charts only
        /// </summary>
        public FootnoteCollection Footnotes { get; private set; }
        #region ILinkedReport Implementation
        /// <summary>
        /// Gets the driving ranges that define the chart
        /// </summary>
        public List<Range> GetDrivingRanges()
        {
            List<Range> ranges;

            bool addMeasureRanges = false;
            switch (DataSourceType)
            {
                case DataSourceTypes.Cube:
                    // For cube sources the ranges come from the report. Range and query sources
                    // also add the measure column ranges, which a cube does not have.
                    ranges = Report.GetDrivingRanges(false);
                    break;

                case DataSourceTypes.Range:
                    ranges = new List<Range> { DataRange };
                    addMeasureRanges = true;
                    break;

                case DataSourceTypes.TableQuery:
                    ranges = Query.GetDrivingRanges();
                    addMeasureRanges = true;
                    break;
            
                default:
                    // An unrecognised source type throws rather than returning an empty list.
                    throw new NotImplementedException();
            }

            AddDrivingRanges(ranges, addMeasureRanges);

            if (ReferenceInfo.Values != null)
            {
                ranges.Add(ReferenceInfo.Values);
            }

            if (CustomChartType == CustomChartTypes.Business)
            {
                // Business charts read driving ranges only from the first part, and a business
                // chart is expected to have at least one part.
                var part = BusinessChart.Parts[0];
                ranges.AddRange(part.GetDrivingRanges());
            }

            return ranges;
        }

        /// <summary>
        /// Gets whether a driving cell affecting the data range or query results in a recalc
        /// </summary>
        public bool RefreshOnDrivingCellChange { get { return true; } }

        /// <summary>
        /// Adds the driving ranges used in the chart template
        /// </summary>
        private void AddDrivingRanges(List<Range> ranges, bool addMeasureRanges)
        {
            AddDrivingRanges(ranges, Template.ChartArea.AxisY);
            AddDrivingRanges(ranges, Template.ChartArea.AxisX);
            AddDrivingRanges(ranges, Template.ChartArea.AxisY2);

            foreach (Trendline t in Trendlines)
            {
                AddDrivingRange(ranges, t.Series);
            }

            if (addMeasureRanges)
            {
                foreach (MeasureColumn measureColumn in MeasureColumns)
                {
                    AddDrivingRange(ranges, measureColumn.FieldName);
                }
            }
            // The geocoding hint is added only when it is range-backed; other variable types add
            // nothing.
            AddDrivingRange(ranges, JsOptions.DefaultGeocodeingHint);
        }

        private void AddDrivingRange(List<Range> ranges, IVariable variable)
        {
            // Only range-backed variables are driving ranges. Null and constant variables are
            // ignored.
            if (variable is IRangeVariable range)
            {
                ranges.Add(range.Range);
            }
        }

        private void AddDrivingRanges(List<Range> ranges, AxisTemplate axis)
        {
            AddDrivingRange(ranges, axis.Minimum);
            AddDrivingRange(ranges, axis.Maximum);
            AddDrivingRange(ranges, axis.Crossing);
        }

        /// <summary>
        /// Returns a list of the selected members for a particular axis and dimension (measure is first members, morefields are second
        /// </summary>
        /// <param name="axis">the axis the hierarchy is on</param>
        /// <param name="Dimension">Which hierarchy to return the results for</param>
        public IEnumerable<string> GetMembers(Axes axis, int Dimension)
        {
            int axisOffset;
            switch (axis)
            {
                case TalmeVio.Data.ReportDefinition.Axes.Rows:
                    // Each report axis maps to a slot in RetrievedMembers; the animation axis has
                    // no mapping and throws.
                    axisOffset = SmallMultipleChart.RetrievedMembersList.Categories;
                    break;
                case TalmeVio.Data.ReportDefinition.Axes.Columns:
                    axisOffset = SmallMultipleChart.RetrievedMembersList.Series;
                    break;
                case TalmeVio.Data.ReportDefinition.Axes.Pages:
                    axisOffset = SmallMultipleChart.RetrievedMembersList.Columns;
                    break;
                case TalmeVio.Data.ReportDefinition.Axes.Chapters:
                    axisOffset = SmallMultipleChart.RetrievedMembersList.Rows;
                    break;
                default:
                    throw new ArgumentException();
            }

            // Dimension indexes the hierarchy on that axis. Only real members are returned, so
            // other member types such as totals are filtered out.
            foreach (var member in RetrievedMembers[axisOffset][Dimension])
            {
                if (member.MemberType == MemberInfo.MemberTypes.Member)
                {
                    yield return member.UniqueName;
                }
            }
        }

        /// <summary>
        /// Charts do not contain linked reports
        /// </summary>
        public IEnumerable<ILinkedReport> ChildLinkedReports
        {
            get
            {
                return Enumerable.Empty<ILinkedReport>();
            }
        }

        /// <summary>
        /// Charts do not contain embedded reports
        /// </summary>
        public IEnumerable<IDataSourcedObject> ChildDataSourcedObjects
        {
            get
            {
                return Enumerable.Empty<IDataSourcedObject>();
            }
        }
        #endregion
        #region Charting Methods
        /// <summary>
        /// Creates a clone of the chart with no data, so that it can be assigned to another sheet.
        /// </summary>
        public SmallMultipleChart Clone(DataEngine de, Workbook book)
        {
            var clone = this.NewChart();
            // The unknown-element reader is scoped to the clone so custom XML in the book is kept
            // while the definition is copied.
            using (new UnknownElementReader(book.ReadCustomXml))
            {    // ensure even if cloned by template
                // Cloning goes through an XML round trip, so only state that WriteXml saves
                // reaches the clone. Runtime data and highlights are not copied.
                clone.Xml = Xml;
            }

            // Only one of Report and Query is rebuilt. A Range source needs no connection.
            if (clone.Report != null)
            {   // do no recalculate all the other reports here because they'll be recalculated subsequently.
                // if they have links they'll have been invalidated and if not not.
                book.UpdateConnection(clone.Report);
                de.RebuildReport(clone.Report);
            }
            else if (clone.Query != null)
            {
                book.UpdateConnection(clone.Query);
                de.RebuildQuery(clone.Query);
            }
            return clone;
        }
        /// <summary>
        /// Called after the template chart is read so it knows to use the new mkultiples code, plus fix up control settings.
        /// </summary>
        public void SetNewChartDefaults()
        {
            UseNewSmallMultiples = true;
            UseV10FontSizeConversion = true;
            // This must run before the template is read, so any setting in the template overrides
            // these defaults.
            JsOptions.ZoomOnCharts = true;  // default to true.  Override after template is read
            TurnOffBordersWhenStyleIsNone = true;
        }
        /// <summary>
        /// Gets or sets the chart type for XY Charts
        /// </summary>
        public CustomChartTypes CustomChartType { get; set; }

        protected abstract SmallMultipleChart NewChart();
        /// <summary>
        /// Creates a Y series of the correct type inside the derived classes
        /// </summary>
        public abstract IYSmallMultipleSeries CreateYSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection);

        public abstract IYZSmallMultipleSeries CreateYZSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection, double?[] zValues, double min, double max);

        /// <summary>
        /// Creates a XY series of the correct type inside the derived classes
        /// </summary>
        public abstract IXYSmallMultipleSeries CreateXYSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection, double?[] xValues);

        /// <summary>
        /// Creates a XYZ series of the correct type inside the derived classes
        /// </summary>
        public abstract IXYZSmallMultipleSeries CreateXYZSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection, double?[] xValues, double?[] zValues, double min, double max);

        /// <summary>
        /// Generates the Y= based trendlines and statistical series (comparison) used in fast rendering mode
        /// </summary>
        public abstract IYSmallMultipleSeries CreateYTrendline(string name, int chartAreaPage, int chartAreaSection);

        /// <summary>
        /// Generates the (X,Y) based trendlines and statistical series (comparison) used in fast rendering mode
        /// </summary>
        public abstract IXYSmallMultipleSeries CreateXYTrendline(string name, int chartAreaPage, int chartAreaSection);

        /// <summary>
        /// Generates the comparison series when XY comparision is not selected.
        /// </summary>
        public abstract IYSmallMultipleSeries CreateYComparison(string name, int chartAreaPage, int chartAreaSection);

        /// <summary>
        /// Validates whether the chart has the correct layout & required features (i.e. minimum measures for XYZ charts)
        /// </summary>
        public ValidationResults Validate()
        {
            ValidationResults result = ValidationResults.OK;
            // Validation collects every problem as flags rather than stopping at the first. For
            // example, a missing category hierarchy together with a wrong XYZ count gives 0x01 |
            // 0x04 = 0x05.
            if (CategoryAxis.Hierarchies == null || CategoryAxis.Hierarchies.Count == 0)
            {
                result |= ValidationResults.NoCategoryHierarchy;
            }

            if (HasZValues || IsXYChart)
            {
                if (string.IsNullOrEmpty(XYZHierarchy))
                {
                    result |= ValidationResults.NoXYZHierarchy;
                }
                else
                {
                    // The XYZ hierarchy must hold exactly as many measures as the chart needs; for
                    // example XY with Z needs 3, and XY alone needs 2.
                    int count = RequiredXYZMemberCount;
                    if (GetMeasureCount(ref result) != count)
                    {
                        result |= ValidationResults.InvalidXYZMembers;
                    }
                }
            }
            else if (!string.IsNullOrEmpty(XYZHierarchy))
            {
                // A non-XY chart using an XYZ hierarchy must have exactly one measure on it.
                if (GetMeasureCount(ref result) != 1)
                {
                    result |= ValidationResults.InvalidXYZMembers;
                }
            }
            else if (DataSourceType != DataSourceTypes.Cube && GetMeasureCount(ref result) == 0)
            {
                result |= ValidationResults.NoMeasures;
            }

            if (CustomChartType == CustomChartTypes.Business)
            {
                result |= ValidateBusinessChart();
            }

            return result;
        }

        private ValidationResults ValidateBusinessChart()
        {
            var result = ValidationResults.OK;
            var parts = BusinessChart.Parts;
            var part = parts.FirstOrDefault();
            var chartType = part.ChartType;
            if (chartType != BusinessChartPart.ChartTypes.Waterfall)
            {
                if (chartType == BusinessChartPart.ChartTypes.WaterfallPeriodComparison || chartType == BusinessChartPart.ChartTypes.WaterfallCategoryComparison)
                {
                    var firstPart = BusinessChart.Parts[0];
                    
                    // Period comparisons need a period level. Category comparisons use the
                    // category level, or the category hierarchy when no level is set. A missing or
                    // empty value fails.
                    if ((chartType == BusinessChartPart.ChartTypes.WaterfallPeriodComparison ? firstPart.PeriodLevel : firstPart.CategoryLevel ?? firstPart.CategoryHierarchy)?.Value.IsNullOrEmpty() != false)
                    {
                        result |= ValidationResults.NoBusinessChartLevel;
                    }
                }
                else
                {
                    // Other non-waterfall business charts need a series hierarchy; plain
                    // waterfalls need neither a level nor a series.
                    if (!AxisDefined(SeriesAxis) || SeriesAxis.Hierarchies.Count == 0)
                    {
                        result |= ValidationResults.NoBusinessChartSeries;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the actual measure count (for staggered charts).  Multiple measures are still charted but not supported.
        /// </summary>
        private int GetMeasureCount(ref ValidationResults res)
        {
            if (DataSourceType == DataSourceTypes.Cube)
            {
                // This finds the dimension named by XYZHierarchy. When no XYZ hierarchy is set, as
                // on the plain cube path that Validate reaches, it is looked up with an empty
                // name.
                var valueMixDimension = Report.FindDimension(XYZHierarchy);

                CheckForInvalidXYZSelectionType(valueMixDimension, ref res);

                // Zero selections count as one measure, since the cube's default measure is used.
                return Math.Max(valueMixDimension.MemberSelections.Count, 1);
            }
            else
            {
                return MeasureColumns.Count;
            }
        }

        /// <summary>
        /// Gets the number of members required on the XYZ axis
        /// </summary>
        public int RequiredXYZMemberCount
        {
            get
            {
                // Bump charts always take exactly one value, whatever the XY and Z flags say.
                if (CustomChartType == CustomChartTypes.Bump)
                {
                    return 1;
                }
                if (!HasZValues && !IsXYChart)
                {
                    return 1;
                }
                // Exactly one of Z or XY needs two values, and both need three.
                if (!HasZValues || !IsXYChart)
                {
                    return 2;
                }
                return 3;
            }
        }

        private static void CheckForInvalidXYZSelectionType(Dimension valueMixDimension, ref ValidationResults res)
        {
            //for xyz charts, only measures (members) and currently not custom selections that span more than one member are supported
            if (valueMixDimension.MemberSelections.Where(memsel => memsel.SelectionType != MemberSelectionType.Member || 
                memsel.Item is CustomSelectionItem && !(memsel.Item as CustomSelectionItem).GetMembers().Count.Equals(1)).FirstOrDefault() != null)
            {
                res |= ValidationResults.InvalidXYZMembers;
            }
        }

        #endregion
        #region SerialisableObject Implementation
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("smallmultiplechart");

            writer.WriteAttributeString("guid", Guid.ToString());
            writer.WriteAttributeString("title", Title);

            // Numbers are written with the invariant culture so a file saved under one locale
            // reads back under another; for example 10.5 stays "10.5" rather than "10,5".
            writer.WriteAttributeString("toppadding", TopPaddingPx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("bottompadding", BottomPaddingPx.ToString(System.Globalization.CultureInfo.InvariantCulture));

            writer.WriteAttributeString("titleheight", TitleHeightPx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("yaxistextwidth", YAxisTextWidthPx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y2axistextwidth", Y2AxisTextWidthPx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("xaxistextheight", XAxisTextHeightPx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("chartareaxpadding", XChartAreaPaddingPx.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("chartareaypadding", YChartAreaPaddingPx.ToString(System.Globalization.CultureInfo.InvariantCulture));

            writer.WriteAttributeString("left", Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("top", Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("width", Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("height", Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("placement", ((int)Placement).ToString());
            writer.WriteAttributeString("print", BoolToString(PrintObject));
            writer.WriteAttributeString("hidden", BoolToString(Hidden));
            writer.WriteAttributeString("wrapchartareas", BoolToString(WrapChartAreas));
            writer.WriteAttributeString("wrapchartareasautoarrange", BoolToString(WrapChartAreasAutoArrange));
            writer.WriteAttributeString("showseriesonallareas", BoolToString(ShowSeriesOnAllAreas));

            // The three min-size attributes are written only when a min size exists, so on read
            // the two flags keep their defaults if the size is absent.
            if (ChartAreasMinSize != null)
            {
                writer.WriteAttributeString("chartareasminsize", ((SizeF)ChartAreasMinSize).ToXmlString());
                writer.WriteAttributeString("chartareasminsizeinpx", BoolToString(ChartAreasMinSizeInPx));
                writer.WriteAttributeString("chartareasminsizeperchart", BoolToString(ChartAreasMinSizePerChart));
            }

            writer.WriteAttributeString("blankvaluehandling", ((int)BlankValueHandling).ToString());

            writer.WriteAttributeString("isxy", BoolToString(IsXYChart));
            writer.WriteAttributeString("haszvalues", BoolToString(HasZValues));
            writer.WriteAttributeString("zvalueminmaxperchart", BoolToString(ZValueMinMaxPerChart));
            writer.WriteAttributeString("dispbackfwd", BoolToString(DisplayBackForwardControls));
            writer.WriteAttributeString("showclearselection", BoolToString(ShowClearSelection));
            writer.WriteAttributeString("usecubeformats", BoolToString(UseCubeFormats));
            writer.WriteAttributeString("usebusinessrules", BoolToString(UseBusinessRules));
            writer.WriteAttributeString("hideunusedpanels", BoolToString(HideUnusedPanels));
            writer.WriteAttributeString("datasourcetype", ((int)DataSourceType).ToString());
            writer.WriteAttributeString("readhiddencells", BoolToString(DataRangeReadHiddenCells));
            writer.WriteAttributeString("enablefastcharttypes", BoolToString(EnableFastChartTypes));
            writer.WriteAttributeString("clearblankoutputs", BoolToString(ClearOutputCellsWithNoSelections));
            writer.WriteAttributeString("customcharttype", ((int)CustomChartType).ToString());
            writer.WriteAttributeString("commscalex", BoolToString(CommonScaleXAxes));
            writer.WriteAttributeString("commscaley", BoolToString(CommonScaleYAxes));

            writer.WriteAttributeString("usenewsmallmultiples", BoolToString(UseNewSmallMultiples));
            writer.WriteAttributeString("displaymeasurelabels", BoolToString(DisplayMeasureLabels));
            writer.WriteAttributeString("usev10fontsizeconversion", BoolToString(UseV10FontSizeConversion));
            writer.WriteAttributeString("turnOffBordersWhenStyleIsNone", BoolToString(TurnOffBordersWhenStyleIsNone));

            this.WriteAssociatedRectangle(writer);

            ChartPanelPadding.WriteXml(writer);
            ValueColorGradient.WriteXml(writer);
            Template.WriteXml(writer);

            // The business chart and map info are written only for their own chart type, so
            // switching type and saving discards the other type's settings.
            if (CustomChartType == CustomChartTypes.Business)
            {
                BusinessChart.WriteXml(writer);
            }

            ManualLayouts.WriteXml(writer);
            PageTitles.WriteXml(writer);
            SectionTitles.WriteXml(writer);

            // The xyzhierarchy element is written even when the hierarchy is null or empty, so a
            // load always meets it.
            writer.WriteElementString("xyzhierarchy", XYZHierarchy);
            CategoryAxis.WriteXml(writer);
            SeriesAxis.WriteXml(writer);
            ChartAreaColumnAxis.WriteXml(writer);
            ChartAreaRowAxis.WriteXml(writer);
            AnimationAxis.WriteXml(writer);

            Trendlines.WriteXml(writer);
            CustomisedTuples.WriteXml(writer);

            // Only the active data source is written. A Report, DataRange or Query left over from
            // another source type is not saved.
            switch (DataSourceType)
            {
                case DataSourceTypes.Cube:
                    // Report must be non-null when the source type is Cube, or saving throws.
                    Report.WriteXml(writer, false);
                    break;

                case DataSourceTypes.Range:
                    writer.WriteStartElement("datarange");
                    Workbook.WriteRangeElement(writer, DataRange, false);
                    writer.WriteEndElement();
                    MeasureColumns.WriteXml(writer);
                    writer.WriteElementString("sortitblqry", BoolToString(SortITableQueryMembers));
                    break;

                case DataSourceTypes.TableQuery:
                    TableQueryExtensions.WriteTableQuery(writer, Query);
                    MeasureColumns.WriteXml(writer);
                    writer.WriteElementString("sortitblqry", BoolToString(SortITableQueryMembers));
                    break;
            }

            Workbook.WriteRangeElementWithName(writer, ColumnOutputCell, "columnoutput");
            Workbook.WriteRangeElementWithName(writer, RowOutputCell, "rowoutput");
            Workbook.WriteRangeElementWithName(writer, PageOutputCell, "pageoutput");
            Workbook.WriteRangeElementWithName(writer, SectionOutputCell, "sectionoutput");
            Workbook.WriteRangeElementWithName(writer, LinkToCell, "linktocell");
            Workbook.WriteRangeElementWithName(writer, ActivateRangeOnSelection, "activateonselect");

            writer.WriteElementString("outputtype", ((int)OutputType).ToString());
            ReferenceInfo.WriteXml(writer);
            ClusterInfo.WriteXml(writer);
            Overlays.WriteXml(writer);
            JsOptions.WriteXml(writer);
            Permissions.WriteXml(writer);

            if (CustomChartType == CustomChartTypes.Map)
            {
                MapInfo.WriteXml(writer);
            }

            ChartTitle.WriteXml(writer);
            Footnotes.WriteXml(writer);
            MemberAliases.WriteXml(writer, "memberaliases", "alias", false);
            QuickBreakoutDef.WriteXml(writer);
            CustomAreaPositions.WriteXml(writer, "customareapositions", "areaposition", p => p.ToXmlString(), r => r.ToXmlString(), false);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "smallmultiplechart")
            {
                throw new Exception("Unexpected Node");
            }

            // Footnotes and overlays are cleared before reading because their ReadXml methods add
            // to the existing collections. Without the clear, reading into an existing chart would
            // duplicate entries.
            Footnotes.Clear();

            Overlays.Clear();

            bool empty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        // Assigning through the Guid property also pushes the value onto Overlays,
                        // so overlays read later share the chart's guid.
                        Guid = new Guid(reader.Value);
                        break;

                    case "title":
                        Title = reader.Value;
                        break;

                    case "toppadding":
                        TopPaddingPx = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "bottompadding":
                        BottomPaddingPx = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "titleheight":
                        TitleHeightPx = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "yaxistextwidth":
                        YAxisTextWidthPx = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "y2axistextwidth":
                        Y2AxisTextWidthPx = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "xaxistextheight":
                        XAxisTextHeightPx = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "chartareaxpadding":
                        XChartAreaPaddingPx = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "chartareaypadding":
                        YChartAreaPaddingPx = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "left":
                        Left = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "top":
                        Top = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "height":
                        Height = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "width":
                        Width = Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "placement":
                        Placement = Enum.ParseEnum<FloatingObjectPlacement>(reader.Value);
                        break;

                    case "print":
                        PrintObject = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "hidden":
                        Hidden = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "wrapchartareas":
                        WrapChartAreas = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "wrapchartareasautoarrange":
                        WrapChartAreasAutoArrange = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "showseriesonallareas":
                        ShowSeriesOnAllAreas = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "chartareasminsize":
                        ChartAreasMinSize = reader.Value.SizeFFromXmlString();
                        break;

                    case "chartareasminsizeinpx":
                        ChartAreasMinSizeInPx = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "chartareasminsizeperchart":
                        ChartAreasMinSizePerChart = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "blankvaluehandling":
                        BlankValueHandling = Enum.ParseEnum<DisplayBlanksType>(reader.Value);
                        break;

                    case "isxy":
                        // The IsXYChart setter records a true-to-false change in LastChartWasXY.
                        // The HasZValues setter then forces false while that flag is set, so
                        // attribute order matters here: isxy is applied before haszvalues is read.
                        IsXYChart = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "haszvalues":
                        // If the chart was XY before this load and isxy has just turned it off,
                        // this assignment is ignored and HasZValues stays false.
                        HasZValues = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "zvalueminmaxperchart":
                        ZValueMinMaxPerChart = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "dispbackfwd":
                        DisplayBackForwardControls = SerialisableObject.IsTrue(reader.Value);
                        break;
                        
                    case "showclearselection":
                        ShowClearSelection = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "usecubeformats":
                        UseCubeFormats = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "usebusinessrules":
                        UseBusinessRules = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "hideunusedpanels":
                        HideUnusedPanels = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "datasourcetype":
                        DataSourceType = (DataSourceTypes)int.Parse(reader.Value);
                        break;

                    case "readhiddencells":
                        DataRangeReadHiddenCells = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "enablefastcharttypes":
                        EnableFastChartTypes = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "clearblankoutputs":
                        ClearOutputCellsWithNoSelections = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "customcharttype":
                        CustomChartType = (CustomChartTypes)int.Parse(reader.Value);
                        break;

                    case "commscalex":
                        CommonScaleXAxes = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "commscaley":
                        CommonScaleYAxes = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "usenewsmallmultiples":
                        UseNewSmallMultiples = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "displaymeasurelabels":
                        DisplayMeasureLabels = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "usev10fontsizeconversion":
                        UseV10FontSizeConversion = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "turnOffBordersWhenStyleIsNone":
                        TurnOffBordersWhenStyleIsNone = SerialisableObject.IsTrue(reader.Value);
                        break;
                }
            }

            if (empty)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                // This loop has no end-of-input check and ends only when the closing
                // smallmultiplechart tag is met. Each case must advance the reader, or the loop
                // never ends.
                switch (reader.LocalName)
                {
                    case "smallmultiplechart": reader.Read(); return;

                    case "charttemplate":
                        Template.ReadXml(reader);
                        break;

                    case "businesschart":
                        // BusinessChart is only set in the constructor when a BusinessChart
                        // instance was registered with the service provider. A businesschart
                        // element with no such instance reaches a null reference here.
                        BusinessChart.ReadXml(reader);
                        // This re-applies the title and shared Template to every part just read,
                        // because the parts read from XML do not carry the chart's Template.
                        BusinessChartPartsChanged();
                        break;

                    case "axisx":
                        Template.ChartArea.AxisX.ReadXml(reader);
                        // A font size of -1 is taken to mean no label format was stored, so an 8pt
                        // Arial label rotated by -90 is put in its place.
                        if (Template.ChartArea.AxisX.LabelStyle.Format.FontSize == -1)
                        {
                            Template.ChartArea.AxisX.LabelStyle.Format = new CellFormat { FontFamily = "Arial", FontSize = 8, Orientation = -90 };
                        }
                        // to avoid breaking the axis label styles and breaking no multiple axis lines feature request from a customer
                        Template.ChartArea.AxisX2.Enabled = false;
                        // AxisX2 is reset on every read of axisx whatever the stored content, so
                        // any saved state of the secondary X axis is never kept.
                        Template.ChartArea.AxisX2.LabelStyle.Format = new CellFormat { FontFamily = "Arial", FontSize = 8, Orientation = -90 };
                        break;

                    case "axisy":
                        Template.ChartArea.AxisY.ReadXml(reader);
                        if (Template.ChartArea.AxisY.LabelStyle.Format.FontSize == -1)
                        {
                            Template.ChartArea.AxisY.LabelStyle.Format = new CellFormat { FontFamily = "Arial", FontSize = 8 };
                        }
                        break;

                    case "axisy2":
                        Template.ChartArea.AxisY2.ReadXml(reader);
                        if (Template.ChartArea.AxisY2.LabelStyle.Format.FontSize == -1)
                        {
                            Template.ChartArea.AxisY2.LabelStyle.Format = new CellFormat { FontFamily = "Arial", FontSize = 8 };
                        }
                        break;

                    case "manuallayouts":
                        ManualLayouts.ReadXml(reader);
                        break;

                    case "titlepage":
                        PageTitles.ReadXml(reader);
                        break;

                    case "titlesection":
                        SectionTitles.ReadXml(reader);
                        break;

                    case "legend":
                        Template.Legend.ReadXml(reader);
                        break;

                    case "trendlines":
                        Trendlines.ReadXml(reader);
                        break;

                    case "seriescolors":
                        Template.SeriesColors.ReadXml(reader, "seriescolors", "color", s => ColorTranslator.FromHtml(s));
                        break;

                    case "customisedtuples":
                        CustomisedTuples.ReadXml(reader);
                        break;

                    case "xyzhierarchy":
                        XYZHierarchy = reader.ReadElementContentAsString();
                        break;

                    case "categoryaxis":
                        CategoryAxis.ReadXml(reader);
                        break;

                    case "seriesaxis":
                        SeriesAxis.ReadXml(reader);
                        break;

                    case "chartareacolumnaxis":
                        ChartAreaColumnAxis.ReadXml(reader);
                        break;

                    case "chartarearowaxis":
                        ChartAreaRowAxis.ReadXml(reader);
                        break;

                    case "animationaxis":
                        AnimationAxis.ReadXml(reader);
                        break;

                    case "report":
                        // A new Report is built for each report element rather than reading into
                        // the existing one, so a reload drops all earlier report state.
                        Report = new Report();
                        Report.ReadXml(reader);
                        break;

                    case "datarange":
                        DataRange = Workbook.ReadRangeElementWithName(reader, "datarange", ReadUnknownElement);
                        break;

                    case "tablequery":
                        Query = TableQueryExtensions.ReadTableQuery(reader);
                        break;
                    
                    case "sortitblqry":
                        SortITableQueryMembers = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "measurecolumns":
                        MeasureColumns.ReadXml(reader);
                        break;

                    case "columnoutput":
                        ColumnOutputCell = Workbook.ReadRangeElementWithName(reader, "columnoutput", ReadUnknownElement);
                        break;

                    case "rowoutput":
                        RowOutputCell = Workbook.ReadRangeElementWithName(reader, "rowoutput", ReadUnknownElement);
                        break;

                    case "pageoutput":
                        PageOutputCell = Workbook.ReadRangeElementWithName(reader, "pageoutput", ReadUnknownElement);
                        break;

                    case "sectionoutput":
                        SectionOutputCell = Workbook.ReadRangeElementWithName(reader, "sectionoutput", ReadUnknownElement);
                        break;

                    case "linktocell":
                        LinkToCell = Workbook.ReadRangeElementWithName(reader, "linktocell", ReadUnknownElement);
                        break;

                    case "activateonselect":
                        ActivateRangeOnSelection = Workbook.ReadRangeElementWithName(reader, "activateonselect", ReadUnknownElement);
                        break;

                    case "outputtype":
                        OutputType = (MemberSelectedOutputTypes)reader.ReadElementContentAsInt();
                        break;

                    case "colorgradient":
                        ValueColorGradient.ReadXml(reader);
                        break;

                    case "padding":
                        ChartPanelPadding.ReadXml(reader);
                        break;

                    case "associatedrange":
                        this.ReadAssociatedRectangle(reader);
                        break;

                    case "referenceinfo":
                        ReferenceInfo.ReadXml(reader);
                        break;

                    case "clusterinfo":
                        ClusterInfo.ReadXml(reader);
                        break;

                    case "overlays":
                        Overlays.ReadXml(reader);
                        break;

                    case "jsopts":
                        JsOptions.ReadXml(reader);
                        break;

                    case "permissions":
                        Permissions.ReadXml(reader);
                        break;

                    case "smcmapinfo":
                        MapInfo.ReadXml(reader);
                        break;

                    case "charttitle":
                        // A fresh Title is created before reading so values from an earlier load
                        // do not carry over.
                        ChartTitle = new Charting.JSCharting.Title();
                        ChartTitle.ReadXml(reader);
                        break;

                    case "footnotes":
                        Footnotes.ReadXml(reader);
                        break;

                    case "memberaliases":
                        MemberAliases.ReadXml(reader, "memberaliases", "alias");
                        break;

                    case "quickbreakoutdef":
                        QuickBreakoutDef.ReadXml(reader);
                        break;

                    case "customareapositions":
                        CustomAreaPositions.ReadXml(reader, "customareapositions", "areaposition", s => s.PointFromXmlString(), s => s.RectangleFromXmlString());
                        break;

                    // Unknown elements are skipped so that files holding newer or retired elements
                    // still load.
                    default: reader.Skip(); break;
                }
            }
        }
        #endregion

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Chart?.Dispose();
            }
        }

        #region Naming Helpers
        /// <summary>
        /// Gets the name of a chart area for a JS chart
        /// </summary>
        public static string GetChartAreaName(int page, int section)
        {
            // These names are parsed back by the Parse methods below, so the prefix and comma
            // layout must stay in step with them.
            return "ChartArea" + page.ToString() + "," + section.ToString();
        }

        /// <summary>
        /// Gets the name of a series for a JS chart
        /// </summary>
        public static string GetSeriesName(int page, int section, int series)
        {
            return "Series" + page.ToString() + "," + section.ToString() + "," + series.ToString();
        }

        /// <summary>
        /// Gets the name of a trendline for a JS chart
        /// </summary>
        public static string GetTrendlineName(int page, int section, Guid guid)
        {
            return "Trendline" + page.ToString() + "," + section.ToString() +"," + guid.ToString();
        }

        /// <summary>
        /// Gets the name of a reference series for a JS chart
        /// </summary>
        public static string GetReferenceName(int page, int section)
        {
            return "Reference" + page.ToString() + "," + section.ToString();
        }

        /// <summary>
        /// Gets the name of a comparison series for a JS chart
        /// </summary>
        public static string GetComparisonName(int page, int section, int fromPage, int fromSection, int series)
        {
            return "Comparison" + page.ToString() + "," + section.ToString() + "," + fromPage.ToString() + "," + fromSection.ToString() + "," + series.ToString();
        }

        /// <summary>
        /// Gets the name of a title series for a JS chart
        /// </summary>
        public static string GetTitleName(int page)
        {
            return "Title" + page.ToString();
        }

        /// <summary>
        /// Gets the type for a particular series name
        /// </summary>
        public static SeriesTypes GetSeriesType(string seriesName)
        {
            // Prefixes are tested in a fixed order. Names not matching Trendline, Reference or
            // Comparison, including Series and ChartArea names, count as standard.
            if (seriesName.StartsWith("Trendline"))
            {
                return SeriesTypes.Trendline;
            }
            else if (seriesName.StartsWith("Reference"))
            {
                return SeriesTypes.Reference;
            }
            else if (seriesName.StartsWith("Comparison"))
            {
                return SeriesTypes.Comparison;
            }

            return SeriesTypes.Data;
        }

        /// <summary>
        /// Gets the (0 based) page and section numbers for ChartAreaX,Y information
        /// </summary>
        public static void ParseChartAreaName(string chartAreaName, out int page, out int section)
        {
            // The name must start with the given prefix and hold the expected number of
            // comma-separated integers, or Substring or Parse throws. For example, "ChartArea2,3"
            // gives page 2 and section 3.
            string[] bits = chartAreaName.Substring("ChartArea".Length).Split(new char[] { ',' });
            page = int.Parse(bits[0]);
            section = int.Parse(bits[1]);
        }

        /// <summary>
        /// Gets the (0 based) page, section and series numbers for SeriesX,Y,Z information
        /// </summary>
        public static void ParseSeriesName(string seriesName, out int page, out int section, out int series)
        {
            string[] bits = seriesName.Substring("Series".Length).Split(new char[] { ',' });
            page = int.Parse(bits[0]);
            section = int.Parse(bits[1]);
            series = int.Parse(bits[2]);
        }

        /// <summary>
        /// Gets the (0 based) page and section numbers for a trendline
        /// </summary>
        public static void ParseTrendlineName(string trendlineName, out int page, out int section, out Guid guid)
        {
            string[] bits = trendlineName.Substring("Trendline".Length).Split(new char[] { ',' });
            page = int.Parse(bits[0]);
            section = int.Parse(bits[1]);
            guid = new Guid(bits[2]);
        }

        /// <summary>
        /// Gets the (0 based) page and section numbers for a reference chart area
        /// </summary>
        public static void ParseReferenceName(string trendlineName, out int page, out int section)
        {
            string[] bits = trendlineName.Substring("Reference".Length).Split(new char[] { ',' });
            page = int.Parse(bits[0]);
            section = int.Parse(bits[1]);
        }

        /// <summary>
        /// Gets the (0 based) page and section numbers for a comparison series
        /// </summary>
        public static void ParseComparisonName(string seriesName, out int page, out int section, out int fromPage, out int fromSection, out int series)
        {
            string[] bits = seriesName.Substring("Comparison".Length).Split(new char[] { ',' });
            page = int.Parse(bits[0]);
            section = int.Parse(bits[1]);
            fromPage = int.Parse(bits[2]);
            fromSection = int.Parse(bits[3]);
            series = int.Parse(bits[4]);
        }

        /// <summary>
        /// Gets the (0 based) page and section numbers for a title chart area
        /// </summary>
        public static void ParseTitleName(string titleName, out int page)
        {
            page = int.Parse(titleName.Substring("Title".Length));
        }
        #endregion

        #region Settings
        public class JavascriptChartOptions : SerialisableObject
        {
            public enum ZoomModes
            {
                None,
                Slider,
                MiniChart
            }

            public ZoomModes ZoomMode { get; set; }

            /// <summary>
            /// For Slider Zoom Modes, the height of the area for the zoom control
            /// </summary>
            public int ZoomAreaHeight { get; set; } = 50;

            /// <summary>
            /// Gets or sets whether the zoom areas are displayed on the chart e.g. for clipboard output.  Will be the first element in the FloatingEnabled list.
            /// </summary>
            public bool ZoomOnSlide { get; set; }

            /// <summary>
            /// Gets or set whether the zoom areas are displayed on the charts
            /// </summary>
            public bool ZoomOnCharts { get; set; }

            /// <summary>
            /// Gets whether the reset control is visible.  bit of a kludge
            /// as it requires Jscharts & newsmallmultiples to actually display
            /// a reset, but I couldn't work out how to get it back into the
            /// Javascript to hide the desired reset on each distinct chart.
            /// </summary>
            public bool ShowZoomReset { get; set; } = true;

            public enum CategoryValueZoomModes
            {
                None,
                User,
                Auto
            }

            public CategoryValueZoomModes CategoryValueZoomMode { get; set; }

            public enum AnimationTypes
            {
                Linear
            }

            /// <summary>
            /// Gets or sets the duration of the animation
            /// </summary>
            public int AnimationDuration { get; set; } = 1000;

            public AnimationTypes AnimationType { get; set; }

            /// <summary>
            /// Whether to animate new data as it loads
            /// </summary>
            public bool AnimateNewData { get; set; } = true;

            /// <summary>
            /// Whether to point highlight by category across charts
            /// </summary>
            public bool SyncPointsByCategory { get; set; } = true;

            /// <summary>
            /// Gets or sets the now or maybe value to, when drilled, be used in the geocodehint
            /// </summary>
            public bool UseDrilledParentAsGeocodeingHint { get; set; } = true;

            public IVariable<string> DefaultGeocodeingHint { get; set; }

            public enum MapPlotTypes
            {
                None,
                Polygon,
                PointSize,
                PointColor,
                City
            }

            public MapPlotTypes MapType { get; set; }

            /// <summary>
            /// If color mapping is enabled
            /// </summary>
            public bool HasMapColors
            {
                get
                {
                    switch (MapType)
                    {
                        case MapPlotTypes.Polygon:
                        case MapPlotTypes.PointColor:
                            return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// If size plotting for the map is enabled
            /// </summary>
            public bool HasMapSizes
            {
                get { return MapType == MapPlotTypes.PointSize; }
            }

            public ChartRenderInformation RenderInfo { get; set; }

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("jsopts");
                writer.WriteAttributeString("zoommode", ((int)ZoomMode).ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("zoomheight", ZoomAreaHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("zoomonslide", BoolToString(ZoomOnSlide));
                writer.WriteAttributeString("zoomoncharts", BoolToString(ZoomOnCharts));
                writer.WriteAttributeString("showzoomreset", BoolToString(ShowZoomReset));

                writer.WriteAttributeString("catvalzoommode", ((int)CategoryValueZoomMode).ToString(System.Globalization.CultureInfo.InvariantCulture));

                writer.WriteAttributeString("animationduration", AnimationDuration.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("animationtype", ((int)AnimationType).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("animatenewdata", BoolToString(AnimateNewData));
                writer.WriteAttributeString("syncpointsbycategory", BoolToString(SyncPointsByCategory));

                writer.WriteAttributeString("maptype", ((int)MapType).ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("usedrillasgeocodehint", BoolToString(UseDrilledParentAsGeocodeingHint));
                if (DefaultGeocodeingHint != null)
                {
                    DefaultGeocodeingHint.WriteXml(writer, "defaultgeocodehint");
                }

                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "jsopts")
                {
                    throw new Exception("Unexpected Node");
                }

                bool empty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "zoommode":
                            ZoomMode = (ZoomModes)int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case "zoomheight":
                            ZoomAreaHeight = int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case "zoomonslide":
                            ZoomOnSlide = SerialisableObject.IsTrue(reader.Value);
                            break;

                        case "zoomoncharts":
                            ZoomOnCharts = SerialisableObject.IsTrue(reader.Value);
                            break;

                        case "showzoomreset":
                            ShowZoomReset = SerialisableObject.IsTrue(reader.Value);
                            break;

                        case "catvalzoommode":
                            CategoryValueZoomMode = (CategoryValueZoomModes)int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case "animationduration":
                            AnimationDuration = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                            break;

                        case "animationtype":
                            AnimationType = (AnimationTypes)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                            break;

                        case "animatenewdata":
                            AnimateNewData = SerialisableObject.IsTrue(reader.Value);
                            break;

                        case "syncpointsbycategory":
                            SyncPointsByCategory = SerialisableObject.IsTrue(reader.Value);
                            break;

                        case "maptype":
                            MapType = (MapPlotTypes)int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case "usedrillasgeocodehint":
                            UseDrilledParentAsGeocodeingHint = SerialisableObject.IsTrue(reader.Value);
                            break;
                    }
                }

                if (empty)
                {
                    reader.Read();
                    return;
                }

                reader.Read();
                while (true)
                {
                    if (reader.LocalName == "jsopts")
                    {
                        reader.Read();
                        return;
                    }

                    // Each unread child is consumed by ReadUnknownElement. Only a variable named
                    // defaultgeocodehint is kept, and anything else is dropped.
                    if (ReadUnknownElement(reader) is IVariable v && v.Name == "defaultgeocodehint")
                    {
                        DefaultGeocodeingHint = v as IVariable<string>;
                    }
                }
            }

            #region Helper Classes
            /// <summary>
            /// Information on the axes in the chart and thier usage in Javascript
            /// </summary>
            public class ChartRenderInformation
            {
                public SizeF ChartAreaSize { get; set; }
                public List<AxisRenderInformation> AxisInfos { get; set; }

                /// <summary>
                /// Gets whether the renderinformation is valid
                /// </summary>
                public bool Valid
                {
                    // A zero width or height makes GetValuePerPixel divide by zero, so callers
                    // check Valid first.
                    get { return ChartAreaSize.Width > 0 && ChartAreaSize.Height > 0; }
                }

                /// <summary>
                /// Gets the value per pixel for an axis
                /// </summary>
                public double? GetValuePerPixel(AxisName axis)
                {
                    // This returns null when the axis was not reported by the renderer.
                    var axis_info = AxisInfos.FirstOrDefault(a => a.Type == axis);
                    if (axis_info == null) return null;

                    return GetValuePerPixel(axis_info);
                }

                /// <summary>
                /// Gets value per pixel for an axes AxisRenderInformation object.
                /// </summary>
                public double GetValuePerPixel(AxisRenderInformation axInfo)
                {
                    var area = axInfo.Horizontal ? ChartAreaSize.Width : ChartAreaSize.Height;
                    // The axis range is spread across the axis's pixel length. For example, a
                    // range from 0 to 500 over 250 px gives 2 units per pixel.
                    return (axInfo.Maximum - axInfo.Minimum) / area;
                }
            }

            /// <summary>
            /// Contains the name, min, max and interval of an axis (called by chart area in js charts) as passed from Javascript
            /// </summary>
            public class AxisRenderInformation
            {
                public AxisName Type { get; set; }
                public bool Horizontal { get; set; }
                public double Minimum { get; set; }
                public double Maximum { get; set; }
                public double Interval { get; set; }
            }
            #endregion
        }
        #endregion

        #region Marimekko
        /// <summary>
        /// Get That Report (TGR) based user generated Overlay text boxes
        /// </summary>
        public class OverlayCollection : SerialisableAbstractObjectCollection<Overlay>, IRangeDrivenObject, IGuidObject
        {
            /// <summary>
            /// gets the guid for overlay constructions
            /// </summary>
            public Guid Guid { get; set; }

            /// <summary>
            /// inits a new overlay collection object
            /// </summary>
            public OverlayCollection() : base("overlays") { }

            /// <summary>
            /// gets an overlay object by guid indexer
            /// </summary>
            public Overlay this[Guid guid]
            {
                // The first match wins. Duplicate guids or names return the earlier overlay.
                get { return this.FirstOrDefault(ol => ol.Guid == guid); }
            }

            /// <summary>
            /// gets an overlay object by named indexer
            /// </summary>
            public Overlay this[string name]
            {
                get { return this.FirstOrDefault(ol => ol.Name == name); }
            }

            /// <summary>
            /// helper function for xml serialisation
            /// </summary>
            protected override Overlay New(XmlReader reader)
            {
                // The element name picks the concrete overlay type. Unknown overlay elements throw
                // rather than being skipped.
                switch (reader.Name)
                {
                    case "label":  return new Label();
                    case "line":   return new Line();
                }

                throw new NotImplementedException();
            }

            /// <summary>
            /// returns the list of ranges that drive these overlay objects
            /// </summary>
            public List<Range> GetDrivingRanges()
            {
                var result = new List<Range>();

                foreach (var overlay in this)
                {
                    foreach (IVariable variable in overlay.Variables)
                    {
                        if (variable is IRangeVariable range)
                        {
                            result.Add(range.Range);
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// indiciates whether a refresh is required
            /// </summary>
            public bool RefreshOnDrivingCellChange => true;
        }
        #endregion

        #region Overlay overlap

        #region Overlays
        /// <summary>
        /// Abstract overlay object used for deriving concrete text, line objects etc.
        /// </summary>
        public abstract class Overlay : SerialisableObject, IGuidObject
        {
            /// <summary>
            /// Gets or sets the name of the overlay
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// gets or sets globally unique identifier
            /// </summary>
            public Guid Guid { get; protected set; } = Guid.NewGuid();

            /// <summary>
            /// Determines whether to use the chartarea tuple for this overlay.
            /// </summary>
            public bool UseChartAreaTuple { get; set; } = true;

            /// <summary>
            /// Determines whether to use the filters for this tuple.
            /// </summary>
            public bool UseFilterTuple { get; set; } = true;

            /// <summary>
            /// Gets the members that are used to relate the overlay to the chart area
            /// </summary>
            public List<string> ChartAreaTuple { get; set; } = new List<string>();

            /// <summary>
            /// Gets the members that are used to relate the overlay to filters
            /// </summary>
            public List<string> FilterTuple { get; set; } = new List<string>();

            internal abstract IEnumerable<OverlayPosition> Positions { get; }

            internal virtual IEnumerable<IVariable> Variables
            {
                get
                {
                    foreach (var p in Positions)
                    {
                        if (p.Category != null) yield return p.Category;
                        if (p.Value != null) yield return p.Value;
                        if (p.ValueX != null) yield return p.ValueX;
                    }
                }
            }

            /// <summary>
            /// Derived objects must define their length in terms of the category axis and the value axis if toggled.
            /// </summary>
            public class OverlayPosition : SerialisableObject
            {
                /// <summary>
                /// Mainly for updating the XML view
                /// </summary>
                public enum Types
                {
                    /// <summary>
                    /// position is in axis units
                    /// </summary>
                    Axis,
                    /// <summary>
                    /// position is in absolute units - i.e. the value that the user enters, i.e. there is no conversion from axis units
                    /// </summary>
                    Absolute
                }

                /// <summary>
                /// gets the type of positin
                /// </summary>
                public Types Type { get; set; }

                /// <summary>
                /// The category location of the overlay
                /// </summary>
                public IVariable<double> Category { get; set; }

                /// <summary>
                /// The value location of the label (required for certain chart types)
                /// </summary>
                public IVariable<double> Value { get; set; }

                /// <summary>
                /// The value along the x axis for XY based charts.  Not valid on other charts.
                /// </summary>
                public IVariable<double> ValueX { get; set; }

                /// <summary>
                /// Writes the xml from memory
                /// </summary>
                public override void WriteXml(XmlWriter writer)
                {
                    writer.WriteStartElement("position");
                    writer.WriteElementString("type", ((int)Type).ToString(CultureInfo.InvariantCulture));
                    Category?.WriteXml(writer, "cat");
                    Value?.WriteXml(writer, "val");
                    ValueX?.WriteXml(writer, "valx");
                    writer.WriteEndElement();
                }

                /// <summary>
                /// Reads the xml from disk 
                /// </summary>
                public override void ReadXml(XmlReader reader)
                {
                    if (reader.LocalName != "position")
                    {
                        throw new Exception("Unexpected Node");
                    }

                    bool empty = reader.IsEmptyElement;

                    // There is no empty-element check, so position must always be written with an
                    // end tag, which WriteXml does.
                    reader.Read();
                    while (true)
                    {
                        switch (reader.LocalName)
                        {
                            case "position": reader.Read(); return;

                            case "type": Type = (Types)reader.ReadElementContentAsInt(); break;

                            default:
                                {
                                    if (ReadUnknownElement(reader) is IVariable v)
                                    {
                                        switch (v.Name)
                                        {
                                            case "cat": Category = v as IVariable<double>; break;
                                            case "val": Value = v as IVariable<double>; break;
                                            case "valx": ValueX = v as IVariable<double>; break;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }
        #endregion

        #region Labels
        /// <summary>
        /// Concrete implementation for text based overlay objects (title, category or value axial labels are supported).
        /// </summary>
        public class Label : Overlay
        {
            /// <summary>
            /// can only create with a stipulated position property so that attributes can be edited in a user interface.
            /// </summary>
            public Label()
            {
                Format = new CellFormat { Name = "text" };
                Position = new OverlayPosition();
            }

            /// <summary>
            /// A user supplied text string
            /// </summary>
            public IVariable<string> Text { get; set; }

            /// <summary>
            /// Gets the position property
            /// </summary>
            public OverlayPosition Position { get; private set; }

            /// <summary>
            /// Gets the cell format
            /// </summary>
            public CellFormat Format { get; private set; }

            internal override IEnumerable<OverlayPosition> Positions
            {
                get
                {
                    if (Position != null)
                    {
                        yield return Position;
                    }
                }
            }

            internal override IEnumerable<IVariable> Variables
            {
                get
                {
                    foreach (var v in base.Variables)
                    {
                        yield return v;
                    }
                    // Text is returned even when null, and the caller's type test drops it.
                    yield return Text;
                }
            }

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("label");
                writer.WriteAttributeString("guid", Guid.ToString());
                writer.WriteAttributeString("name", Name?.ToString());

                writer.WriteAttributeString("usechartareatuple", BoolToString(UseChartAreaTuple));
                writer.WriteAttributeString("usefiltertuple", BoolToString(UseFilterTuple));
                ChartAreaTuple.WriteXml(writer, "chartareatuple", "member");
                if (FilterTuple != null)
                {
                    FilterTuple.WriteXml(writer, "filtertuple", "member");
                }

                Text?.WriteXml(writer, "text");

                writer.WriteStartElement("pos");
                Position.WriteXml(writer);
                writer.WriteEndElement();

                Format.WriteXml(writer);

                writer.WriteEndElement();
            }

            /// <summary>
            /// ReadUnknownElement in the source code
            /// </summary>
            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "label")
                {
                    throw new Exception("Unexpected Node");
                }

                bool empty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "guid": Guid = new Guid(reader.Value); break;

                        case "name": Name = reader.Value; break;

                        case "usechartareatuple": UseChartAreaTuple = SerialisableObject.IsTrue(reader.Value); break;

                        case "usefiltertuple": UseFilterTuple = SerialisableObject.IsTrue(reader.Value); break;
                    }
                }

                // The empty-element flag is read but never checked here. An empty label element
                // would leave the loop looking at the next sibling.
                reader.Read();
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "label": reader.Read(); return;

                        case "chartareatuple": ChartAreaTuple.ReadXml(reader, "chartareatuple", "member"); break;

                        case "filtertuple": FilterTuple.ReadXml(reader, "filtertuple", "member"); break;

                        case "pos":
                            // "x" or "y"
                            reader.Read();
                            Position.ReadXml(reader);
                            reader.Read();
                            break;

                        case "format": Format.ReadXml(reader); break;

                        default:
                            {
                                if (ReadUnknownElement(reader) is IVariable v && v.Name == "text")
                                {
                                    Text = v as IVariable<string>;
                                }
                            }
                            break;
                    }
                }
            }
        }
        #endregion

        #region Lines
        /// <summary>
        /// Concrete implementation for Line based overlay objects
        /// </summary>
        public class Line : Overlay
        {
            /// <summary>
            /// To save time in the JS code, we don't have a swappable X and Y axis, so there's only a standard layout for multiple segments.
            /// </summary>
            public Line()
            {
                TextFormat = new CellFormat { Name = "text" };
                Start = new OverlayPosition();
                End = new OverlayPosition();
            }

            /// <summary>
            /// A user supplied text string
            /// </summary>
            public IVariable<string> Text { get; set; }

            /// <summary>
            /// gets or sets whether the text is attached to the start of the line
            /// </summary>
            public bool TextAttachedToStartPoint { get; set; }

            /// <summary>
            /// Represents where the line begins
            /// </summary>
            public OverlayPosition Start { get; private set; }

            /// <summary>
            /// Represents where the line ends.
            /// </summary>
            public OverlayPosition End { get; private set; }

            /// <summary>
            /// Gets the text format
            /// </summary>
            public CellFormat TextFormat { get; private set; }

            /// <summary>
            /// Gets or sets the colour of the line
            /// </summary>
            public Color LineColor { get; set; }

            /// <summary>
            /// Gets or sets the width of the line, in pixels.
            /// </summary>
            public int LineWidth { get; set; }

            /// <summary>
            /// Gets or sets the line borders where applicable.
            /// </summary>
            public Borders.BorderStyles LineStyle { get; set; }

            internal override IEnumerable<OverlayPosition> Positions
            {
                get
                {
                    if (Start != null)
                    {
                        yield return Start;
                    }
                    if (End != null)
                    {
                        yield return End;
                    }
                }
            }

            internal override IEnumerable<IVariable> Variables
            {
                get
                {
                    foreach(var v in base.Variables)
                    {
                        yield return v;
                    }
                    yield return Text;
                }
            }

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("line");
                writer.WriteAttributeString("guid", Guid.ToString());
                writer.WriteAttributeString("name", Name?.ToString());

                writer.WriteAttributeString("usechartareatuple", BoolToString(UseChartAreaTuple));
                writer.WriteAttributeString("usefiltertuple", BoolToString(UseFilterTuple));
                ChartAreaTuple.WriteXml(writer, "chartareatuple", "member");
                if (FilterTuple != null)
                {
                    FilterTuple.WriteXml(writer, "filtertuple", "member");
                }

                Text?.WriteXml(writer, "text");
                writer.WriteElementString("textatstart", BoolToString(TextAttachedToStartPoint));

                writer.WriteStartElement("start");
                Start.WriteXml(writer);
                writer.WriteEndElement();

                writer.WriteStartElement("end");
                End.WriteXml(writer);
                writer.WriteEndElement();

                TextFormat.WriteXml(writer);
                writer.WriteElementString("linecolor", ColorTranslator.ToHtml(LineColor));
                writer.WriteElementString("linewidth", LineWidth.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("linestyle", ((int)LineStyle).ToString(CultureInfo.InvariantCulture));

                writer.WriteEndElement();
            }

            /// <summary>
            /// ReadUnknownElement.
            /// </summary>
            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "line")
                {
                    throw new Exception("Unexpected Node");
                }

                bool empty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "guid": Guid = new Guid(reader.Value); break;

                        case "name": Name = reader.Value; break;

                        case "usechartareatuple": UseChartAreaTuple = SerialisableObject.IsTrue(reader.Value); break;

                        case "usefiltertuple": UseFilterTuple = SerialisableObject.IsTrue(reader.Value); break;
                    }
                }

                if (empty)
                {
                    reader.Read();
                    return;
                }

                reader.Read();
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "line": reader.Read(); return;

                        case "textatstart": TextAttachedToStartPoint = SerialisableObject.IsTrue(reader.ReadElementContentAsString()); break;

                        case "chartareatuple": ChartAreaTuple.ReadXml(reader, "chartareatuple", "member"); break;

                        // FilterTuple is replaced before reading, since writing skips it when null
                        // and a null list cannot be read into.
                        case "filtertuple": FilterTuple = new List<string>(); FilterTuple.ReadXml(reader, "filtertuple", "member"); break;

                        case "start":
                            // "x" or "y"
                            reader.Read();
                            Start.ReadXml(reader);
                            reader.Read();
                            break;

                        case "end":
                            // "x" or "y"
                            reader.Read();
                            End.ReadXml(reader);
                            reader.Read();
                            break;

                        case "format": TextFormat.ReadXml(reader); break;

                        case "linecolor": LineColor = ColorTranslator.FromHtml(reader.ReadElementContentAsString()); break;

                        case "linewidth": LineWidth = reader.ReadElementContentAsInt(); break;

                        case "linestyle": LineStyle = (Borders.BorderStyles)reader.ReadElementContentAsInt(); break;

                        default:
                            {
                                if (ReadUnknownElement(reader) is IVariable v)
                                {
                                    switch (v.Name)
                                    {
                                        case "text": Text = v as IVariable<string>; break;
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }
        #endregion
        #endregion

        #region Axis Range setup
        /// <summary>
        /// defines a charting axis object & xml serialisation.
        /// </summary>
        public class Axis : SerialisableObject
        {
            private string _elementName;

            /// <summary>
            /// Inits an axis charting object with specified axis and xml tag name
            /// </summary>
            public Axis(Axes logicalAxis, string elementName)
            {
                LogicalAxis = logicalAxis;

                _elementName = elementName;

                Paging = new Paging();
                SetFunctions = new SetFunctionCollection();
            }

            /// <summary>
            /// Gets or sets the logical axis (i.e. same as the charting toolkit)
            /// </summary>
            public Axes LogicalAxis { get; set; }

            /// <summary>
            /// Gets the list of hierarchies that are on this axis
            /// </summary>
            public List<string> Hierarchies { get; set; }

            /// <summary>
            /// Gets or sets whether to show the nonempty items only, only used for Pivot tables, otherwise ignored
            /// </summary>
            public bool NonEmpty { get; set; }

            /// <summary>
            /// Gets the set functions that control which series are displayed
            /// </summary>
            public SetFunctionCollection SetFunctions { get; private set; }

            /// <summary>
            /// Gets the series paging information
            /// </summary>
            public Paging Paging { get; private set; }

            #region SerialisableObject Implementation
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement(_elementName);
                writer.WriteAttributeString("logicalaxis", ((int)LogicalAxis).ToString());
                writer.WriteAttributeString("nonempty", BoolToString(NonEmpty));

                if (Hierarchies != null)
                {
                    Hierarchies.WriteXml(writer, "hierarchies", "hierarchy");
                }

                Paging.WriteXml(writer);
                SetFunctions.WriteXml(writer);
                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                // Hierarchies is reset so an axis with no hierarchies element reads as undefined
                // rather than keeping old values.
                Hierarchies = null;

                if (reader.LocalName != _elementName)
                {
                    throw new Exception("Unexpected Node");
                }

                bool empty = reader.IsEmptyElement;
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "logicalaxis":
                            LogicalAxis = (Axes)Convert.ToInt32(reader.Value);
                            break;

                        case "nonempty":
                            NonEmpty = IsTrue(reader.Value);
                            break;
                    }
                }
                if (empty)
                {
                    reader.Read();
                    return;
                }
                reader.Read();

                while (true)
                {
                    // Axis element names are set per instance, so the end tag is matched against
                    // the name given at construction.
                    if (reader.LocalName == _elementName)
                    {
                        reader.Read();
                        return;
                    }

                    switch (reader.LocalName)
                    {
                        case "hierarchies":
                            Hierarchies = new List<string>();
                            Hierarchies.ReadXml(reader, "hierarchies", "hierarchy");
                            break;

                        case "paging":
                            Paging.ReadXml(reader);
                            break;

                        case "sets":
                            SetFunctions.ReadXml(reader);
                            break;

                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
            #endregion
        }
        #endregion

        #region Titles
        /// <summary>
        /// Chart title and formatting for the chart.
        /// </summary>
        public class ChartAreaTitle : SerialisableObject
        {
            private string _elementName;

            public ChartAreaTitle(string elementName)
            {
                _elementName = elementName;
            }

            /// <summary>
            /// Gets or sets the formatting of the cell
            /// </summary>
            public CellFormat Format { get; set; }

            #region SerialisableObject Implementation
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement(_elementName);
                if (Format != null)
                {
                    Format.WriteXml(writer);
                }
                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != _elementName)
                {
                    throw new Exception("Unexpected Node");
                }

                if (reader.IsEmptyElement)
                {
                    reader.Read();
                    return;
                }

                reader.Read();
                while (true)
                {
                    if (reader.LocalName == _elementName)
                    {
                        reader.Read();
                        return;
                    }

                    if (reader.LocalName == "format")
                    {
                        // A new format is created for each read so a missing format leaves Format
                        // null.
                        Format = new CellFormat();
                        Format.ReadXml(reader);
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
            }
            #endregion
        }
        #endregion

        #region Reference
        /// <summary>
        /// Contains the information required to display a reference on a SmallMultipleChart
        /// </summary>
        public class ReferenceInformation : SerialisableObject
        {
            public ReferenceInformation()
            {
                Template = new SeriesTemplate();
            }

            /// <summary>
            /// Indicates whether the reference information is shown or not
            /// </summary>
            public bool Visible { get; set; }

            /// <summary>
            /// Gets or sets the range for the y values of the reference series.  Case-insensitive matches the large multiples chart hierarchies.
            /// </summary>
            public Range Values { get; set; }

            /// <summary>
            /// Gets or sets the fixed Y axis or XYZ values for the reference series
            /// </summary>
            public double?[,] FixedValues { get; set; }

            /// <summary>
            /// Gets the series information  var series = _chart.Template.ChartArea.AxisY.SeriesTemplates[ReferenceInfo.Name];
            /// </summary>
            public SeriesTemplate Template { get; set; }

            /// <summary>
            /// Gets or sets whether the reference should be on top of the data charts.
            /// </summary>
            public bool OnTop { get; set; }

            #region SerialisableObject Implementation
            public override void WriteXml(XmlWriter writer)
            {
                // Nothing is written when there are no reference values, so visible and on-top
                // flags are lost with them.
                if (Values != null)
                {
                    writer.WriteStartElement("referenceinfo");

                    writer.WriteAttributeString("ontop", BoolToString(OnTop));
                    writer.WriteAttributeString("visible", BoolToString(Visible));

                    Workbook.WriteRangeElementWithName(writer, Values, "values");
                    Template.WriteXml(writer);
                    writer.WriteEndElement();
                }
            }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "referenceinfo")
                {
                    throw new Exception("Unexpected Node");
                }

                bool empty = reader.IsEmptyElement;
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "ontop": OnTop = IsTrue(reader.Value); break;
                        case "visible": Visible = IsTrue(reader.Value); break;
                    }
                }

                if (empty)
                {
                    reader.Read();
                    return;
                }

                reader.Read();

                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "referenceinfo":
                            reader.Read();
                            return;

                        case "values":
                            Values = Workbook.ReadRangeElementWithName(reader, "values", ReadUnknownElement);
                            break;

                        case "series":
                            Template.ReadXml(reader);
                            break;

                        default: reader.Skip(); break;
                    }
                }
            }
            #endregion
        }
        #endregion

        #region ManualLayout
        /// <summary>
        /// Collection of manual layout objects.  Saved in the template.
        /// </summary>
        public class ManualLayoutCollection : SerialisableObjectCollection<ManualLayoutItem>
        {
            public ManualLayoutCollection() : base("manuallayouts")
            {
                // The element is always written, even with no items, so the grid size attribute is
                // kept.
                XmlWrittenIfEmpty = true;
            }

            /// <summary>
            /// Gets the size of the small multiple chart grid
            /// </summary>
            public Size GridSize { get; set; }

            /// <summary>
            /// Writes the grid size and other attributes
            /// </summary>
            protected override void WriteAttributes(XmlWriter writer)
            {
                writer.WriteAttributeString("gridsize", GridSize.ToXmlString());
            }

            /// <summary>
            /// Read the grid size and other attributes
            /// </summary>
            protected override void ReadAttributes(XmlReader reader)
            {
                while (reader.MoveToNextAttribute())
                {
                    if (reader.Name == "gridsize")
                    {
                        GridSize = reader.Value.SizeFromXmlString();
                    }
                }
            }
        }

        /// <summary>
        /// Describes the position of a chart position
        /// </summary>
        public class ManualLayoutItem : SerialisableObject
        {
            public bool IsAuto { get; set; }

            public string Member { get; set; }

            public int Index { get; set; }

            public Rectangle Position { get; set; }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "manuallayout")
                {
                    throw new Exception("Unexpected Node");
                }

                bool empty = reader.IsEmptyElement;
                // This only moves past any attributes; none are read.
                while (reader.MoveToNextAttribute())
                {
                }

                if (empty)
                {
                    reader.Read();
                    return;
                }

                reader.Read();
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "manuallayout":
                            reader.Read();
                            return;

                        case "isauto":
                            IsAuto = IsTrue(reader.ReadElementContentAsString());
                            break;

                        case "member":
                            Member = reader.ReadElementContentAsString();
                            break;

                        case "index":
                            Index = int.Parse(reader.ReadElementContentAsString());
                            break;

                        case "position":
                            Position = reader.ReadElementContentAsString().RectangleFromXmlString();
                            break;

                        default:
                            reader.Skip();
                            break;
                    }
                }
            }

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("manuallayout");
                writer.WriteElementString("isauto", BoolToString(IsAuto));
                writer.WriteElementString("member", Member);
                writer.WriteElementString("index", Index.ToString());
                writer.WriteElementString("position", Position.ToXmlString());
                writer.WriteEndElement();
            }
        }
        #endregion
        #region Additional
        /// <summary>
        /// Easier to implement IAutoScaleSeries if each series has a definite properties like IsEmpty, CanBeNull etc
        /// </summary>
        public interface IYSmallMultipleSeries : IAutoScaleSeries, ITypedSeries
        {
            /// <summary>
            /// Where in the list of results the y series appears
            /// </summary>
            int SeriesRow { get; set; }

            /// <summary>
            /// The hierarchy position of the chart area page the series is displayed on
            /// </summary>
            int ChartAreaPage { get; set; }

            /// <summary>
            /// The hierarchy position of the chart area section the series is displayed on
            /// </summary>
            int ChartAreaSection { get; set; }

            /// <summary>
            /// Y Values that are charted
            /// </summary>
            double?[] YValues { get; set; }

            /// <summary>
            /// holds the x y z and tooltip values for each chart area 
            /// </summary>
            double?[][] TooltipValues { get; set; }

            /// <summary>
            /// tooltip members
            /// </summary>
            MemberInfo[] TooltipMembers { get; set; }

            /// <summary>
            /// The actual values that are charted (i.e. same as YValues when not stacked)
            /// </summary>
            double[] BindableYValues { get; set; }

            /// <summary>
            /// Allows us to destinguish between Comparison, Trendline and Standard series.
            /// </summary>
            SeriesChartTypeEx TypeEx { get; set; }
        }

        /// <summary>
        /// Easier to implement IAutoScaleSeries if each series has a definite properties like IsEmpty, CanBeNull etc
        /// </summary>
        public interface IXYSmallMultipleSeries : IYSmallMultipleSeries, IXYAutoScaleSeries
        {
            /// <summary>
            /// X Values that are charted
            /// </summary>
            double?[] XValues { get; set; }
        }

        /// <summary>
        /// adds Z value capability to new small multiple charts
        /// </summary>
        public interface IZSmallMultipleSeries
        {
            /// <summary>
            /// Z Values used for plotting size & colour marimekko type effects
            /// </summary>
            double?[] ZValues { get; set; }

            /// <summary>
            /// The minimum Z value (for color shading)
            /// </summary>
            double ZMinimum { get; set; }

            /// <summary>
            /// The maximum Z value (for color shading)
            /// </summary>
            double ZMaximum { get; set; }
        }

        /// <summary>
        /// A Y series with Z values (size and colour).
        /// </summary>
        public interface IYZSmallMultipleSeries : IYSmallMultipleSeries, IZSmallMultipleSeries
        {
        }

        /// <summary>
        /// An XY series with Z values (bubble charts).
        /// </summary>
        public interface IXYZSmallMultipleSeries : IXYSmallMultipleSeries, IZSmallMultipleSeries
        {
        }

        /// <summary>
        /// a data storage interface used for animation purposes
        /// </summary>
        public interface IAnimatedSeries
        {
            /// <summary>
            /// x values, i.e. categories. each set (array) of doubles refers to an instance (time series)
            /// </summary>
            double?[][] XValues { get; set; }
            
            /// <summary>
            /// y values, i.e. main values. each set (array) of doubles refers to an instance (time series)
            /// </summary>
            double?[][] YValues { get; set; }

            /// <summary>
            /// for storing 3D (xyz) values for each time series
            /// </summary>
            double?[][] ZValues { get; set; }

            /// <summary>
            /// holds the all doubles (x, y, z and tooltips) for each time series
            /// </summary>            
            double?[][][] TooltipValues { get; set; }
            
            /// <summary>
            /// a container for drawing shapes etc
            /// </summary>
            double[][] BindableYValues { get; set; }
        }

        /// <summary>
        /// refresh mode type for charts either redraw (hard) or refresh (soft). hard = new time series. soft = same time series re-animated
        /// </summary>
        public enum RefreshMode
        {
            Redraw,
            Refresh
        }

        /// <summary>
        /// Types of custom small multiple charts.
        /// </summary>
        public enum CustomChartTypes
        {
            None,
            Bump,
            Marimekko,
            Map,
            Business,
            FastChartType,
            SankeyType,
            Combination,
            WaterfallBar,
            Bubble,
            TreeMapChart,
            UnitChart
        }

        /// <summary>
        /// Validation results defining whether the chart is valid or not
        /// </summary>
        [Flags]
        public enum ValidationResults
        {
            OK = 0x00,
            NoCategoryHierarchy = 0x01,
            NoXYZHierarchy = 0x02,
            InvalidXYZMembers = 0x04,
            NoMeasures = 0x08,
            NoBusinessChartLevel = 0x10,
            NoBusinessChartSeries = 0x20
        }
        #endregion

        #region Helper Classes
        /// <summary>
        /// Contains the items that should be retrieved for the user to insert into heading & titles
        /// </summary>
        public class RetrievedMembersList : List<List<MemberInfoList>>
        {
            /// <summary>
            /// The index of the categories dimensions
            /// </summary>
            public const int Categories = 0;

            /// <summary>
            /// The index of the series dimensions
            /// </summary>
            public const int Series = 1;

            /// <summary>
            /// The index of the columns dimensions
            /// </summary>
            public const int Columns = 2;

            /// <summary>
            /// The index of the rows dimensions
            /// </summary>
            public const int Rows = 3;

            /// <summary>
            /// The index of the animation dimensions
            /// </summary>
            public const int Animation = 4;

            /// <summary>
            /// Inits a new instance for the categories & series axes
            /// </summary>
            public RetrievedMembersList() : base(AxisCount)
            {
                XYZMembers = new MemberInfoList();
                TooltipMembers = new MemberInfoList();
            }

            /// <summary>
            /// The number of axes
            /// </summary>
            public const int AxisCount = 5;

            /// <summary>
            /// Helper function that checks it a particular axis has any selections
            /// </summary>
            public bool HasSelections(int axis)
            {
                // An axis has selections only if its first hierarchy list holds a member. Indexes
                // past the list count as having none.
                return Count > axis && this[axis].Count > 0 && this[axis][0].Count > 0;
            }

            /// <summary>
            /// Gets the members from the XYZ dimension list
            /// </summary>
            public MemberInfoList XYZMembers { get; private set; }

            /// <summary>
            /// Gets the members from the tooltip dimension list
            /// </summary>
            public MemberInfoList TooltipMembers { get; private set; }
        }

        /// <summary>
        /// Used for constructing charts
        /// </summary>
        public class ChartAreaInfo
        {
            public ChartAreaInfo(int page, int section, float x, float y)
            {
                Page = page;
                Section = section;
                X = x;
                Y = y;
                // Starting min at the largest value and max at the smallest means the first real
                // value replaces both.
                YMinimum = double.MaxValue;   // ensure first min and max are overridden
                YMaximum = double.MinValue;
                ZMinimum = double.MaxValue;
                ZMaximum = double.MinValue;
            }

            public ChartAreaInfo(int page, int section, float x, float y, bool hasXAxisLabel, bool hasYAxisLabel, string chartAreaName) :
                this(page, section, x, y)
            {
                HasXAxisLabel = hasXAxisLabel;
                HasYAxisLabel = hasYAxisLabel;
                ChartAreaName = chartAreaName;
            }

            /// <summary>
            /// 0 based page position in the hierarchy.  Only valid for JS charts.
            /// </summary>
            public int Page { get; private set; }

            /// <summary>
            /// 0 based section position in the hierarchy.  Only valid for JS charts.
            /// </summary>
            public int Section { get; private set; }

            /// <summary>
            /// The starting point along the x axis
            /// </summary>
            public float X { get; private set; }

            /// <summary>
            /// The y value for the title
            /// </summary>
            public float Y { get; private set; }

            /// <summary>
            /// Indicates whether this chart area has an x axis label
            /// </summary>
            public bool HasXAxisLabel { get; private set; }

            /// <summary>
            /// Indicates whether this chart area has an y axis label
            /// </summary>
            public bool HasYAxisLabel { get; private set; }

            /// <summary>
            /// The name of the Js Chart Area. Null if not 
            /// </summary>
            public string ChartAreaName { get; private set; }

            /// <summary>
            /// The Minimum Y value
            /// </summary>
            public double YMinimum { get; set; }

            /// <summary>
            /// The Maximum Y value
            /// </summary>
            public double YMaximum { get; set; }

            /// <summary>
            /// The Minimum Z value
            /// </summary>
            public double ZMinimum { get; set; }

            /// <summary>
            /// The Maximum Z value
            /// </summary>
            public double ZMaximum { get; set; }

            /// <summary>
            /// Copies the values from another object
            /// </summary>
            /// <param name="other">The object to copy values from</param>
            public void CopyValuesFrom(ChartAreaInfo other)
            {
                YMinimum = other.YMinimum;
                YMaximum = other.YMaximum;
                ZMinimum = other.ZMinimum;
                ZMaximum = other.ZMaximum;
            }

            /// <summary>
            /// Indicates whether the info record is for a ChartArea
            /// </summary>
            public bool IsChartArea { get { return Page >= 0 && Section >= 0 && !string.IsNullOrEmpty(ChartAreaName); } }

            /// <summary>
            /// Indicates whether the info record is for a Title
            /// </summary>
            public bool IsChartTitle { get { return Section == -1 && string.IsNullOrEmpty(ChartAreaName); } }
        }
        #endregion

        #region MapInformation
        /// <summary>
        /// Contains information for mapping custom charts.
        /// </summary>
        public class MapInformation : SerialisableObject
        {
            public enum PlotTypes
            {
                Polygon = 1,
                Point = 2
            }

            public enum PointTypes
            {
                Circle = 0,
                Ring = 1,
                Chart = 2
            }

            public PlotTypes PlotType { get; set; }

            public PointTypes PointType { get; set; }

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("smcmapinfo");
                writer.WriteAttributeString("plottype", ((int)PlotType).ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("pointtype", ((int)PointType).ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "smcmapinfo")
                {
                    throw new Exception("Unexpected Node");
                }

                bool empty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "plottype":
                            PlotType = (PlotTypes)int.Parse(reader.Value);
                            break;

                        case "pointtype":
                            PointType = (PointTypes)int.Parse(reader.Value);
                            break;
                    }
                }

                if (empty)
                {
                    reader.Read();
                    return;
                }

                reader.Read();
                while (true)
                {
                    if (reader.LocalName == "smcmapinfo")
                    {
                        reader.Read();
                        return;
                    }

                    reader.Skip();
                }
            }
        }
        #endregion

        #region ClusterInformation
        /// <summary>
        /// Contains the information for performing k-mean clustering
        /// </summary>
        public class ClusterInformation : SerialisableObject
        {
            /// <summary>
            /// Inits the cluster information
            /// </summary>
            public ClusterInformation()
            {
                Enabled = false;
                Clusters = 5;
                NormalizationMode = NormalizationModes.Gaussian;
                DistanceMode = DistanceModes.Pythagorean;
                Iterations = 1;
            }

            /// <summary>
            /// Gets or sets whether the chart is clustered or not
            /// </summary>
            public bool Enabled { get; set; }

            /// <summary>
            /// Gets or sets the number of clusters
            /// </summary>
            public int Clusters { get; set; }

            /// <summary>
            /// Gets or ses the normalisation mode of the clusters
            /// </summary>
            public NormalizationModes NormalizationMode { get; set; }

            /// <summary>
            /// Gets or sets the distance mode of the clusters
            /// </summary>
            public DistanceModes DistanceMode { get; set; }

            /// <summary>
            /// Gets or sets the number of iterations to perform
            /// </summary>
            public int Iterations { get; set; }

            #region SerialisableObject Implementation

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("clusterinfo");

                writer.WriteAttributeString("enabled", BoolToString(Enabled));
                writer.WriteAttributeString("clusters", Clusters.ToString());
                writer.WriteAttributeString("normmode", ((int)NormalizationMode).ToString());
                writer.WriteAttributeString("distmode", ((int)DistanceMode).ToString());
                writer.WriteAttributeString("iters", Iterations.ToString());

                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "clusterinfo")
                {
                    throw new Exception("Unexpected Node");
                }

                bool empty = reader.IsEmptyElement;
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "enabled": Enabled = SerialisableObject.IsTrue(reader.Value); break;
                        case "clusters": Clusters = int.Parse(reader.Value); break;
                        case "normmode": NormalizationMode = (NormalizationModes)int.Parse(reader.Value); break;
                        case "distmode": DistanceMode = (DistanceModes)int.Parse(reader.Value); break;
                        case "iters": Iterations = int.Parse(reader.Value); break;
                    }
                }

                // move to next element if we're at end ("read through" xml doc)
                if (empty)
                {
                    reader.Read();
                    return;
                }

                // read next node which should be a child
                reader.Read();
                while (true)
                {
                    if (reader.LocalName == "clusterinfo")
                    {
                        reader.Read();
                        return;
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Contains all of the customised tuples that are used in the chart
        /// </summary>
        public class CustomisedTupleCollection : SerialisableObjectCollection<CustomisedTuple>
        {
            private SmallMultipleChart _chart;

            /// <summary>
            /// Inits a new instance of a customised tuple collection
            /// </summary>
            internal CustomisedTupleCollection(SmallMultipleChart chart) : base("customisedtuples")
            {
                _chart = chart;
            }

            /// <summary>
            /// Converts a value on the axis to a tuple (list of members)
            /// </summary>
            private string[] PositionToTuple(int axis, int idx)
            {
                var members = _chart.RetrievedMembers[axis];
                string[] tuple = new string[members.Count];
                for (int i = 0; i < members.Count; i++)
                {
                    tuple[i] = members[i][idx].UniqueName;
                }
                return tuple;
            }

            /// <summary>
            /// Find a customised tuple given the position on the axis
            /// </summary>
            /// <param name="axis">The axis</param>
            /// <param name="idx">zero-based position in the axis</param>
            /// <param name="type">the type of the customsied tuple required</param>
            /// <returns>The customised tuple or null if there is none</returns>
            public CustomisedTuple Find(int axis, int idx, CustomisedTuple.Types type = CustomisedTuple.Types.Series)
            {
                // Matching by member names is tried first, and then by position for tuples saved
                // as coordinates.
                if (Count == 0) return null;

                return FindByTuple(PositionToTuple(axis, idx), type) ?? FindByIndex(axis, idx, true, type);
            }

            /// <summary>
            /// Find a customised tuple given the index into the list of points on the axis
            /// </summary>
            /// <param name="axis">The axis that is to be searched</param>
            /// <param name="idx">the index on the axis</param>
            /// <param name="exactMatch">Whether to query only tuples with the same number of coordinates as the axis</param>
            /// <param name="type">the type of the customsied tuple required</param>
            /// <returns>The customised tuple or null if there is none</returns>
            public CustomisedTuple FindByIndex(int axis, int idx, bool exactMatch, CustomisedTuple.Types type = CustomisedTuple.Types.Series)
            {
                if (Count == 0) return null;

                // Axes before the one asked for are set to -1, so they match only tuples with no
                // coordinate there. For example, axis 2 and idx 4 give [-1, -1, 4].
                int[] idxs = new int[axis+1];
                for (int i = 0; i < axis; i++)
                {
                    idxs[i] = -1;
                }
                idxs[axis] = idx;
                return FindByIndex(idxs, exactMatch, type);
            }

            /// <summary>
            /// Find a customised tuple given the index into the list of points on the axis
            /// </summary>
            /// <param name="idxs">The ordinal numbers of the indices in the tuple</param>
            /// <param name="exactMatch">Whether to query only tuples with the same number of coordinates as the axis</param>
            /// <param name="type">the type of the customsied tuple required</param>
            /// <returns>The customised tuple or null if there is none</returns>
            public CustomisedTuple FindByIndex(int[] idxs, bool exactMatch, CustomisedTuple.Types type = CustomisedTuple.Types.Series)
            {
                if (Count == 0) return null;

                return this.FirstOrDefault(ct => ct.Type == type && ct.TupleCoordinates != null && IndexesMatch(ct, idxs, exactMatch));
            }

            /// <summary>
            /// We cannot have more than 4 indexes, so assume an index outside this, e.g. -100, is not valid.
            /// </summary>
            private static bool IndexesMatch(CustomisedTuple ct, int[] idxs, bool exactMatch)
            {
                if (ct.TupleCoordinates == null)
                {
                    return false;
                }
                int actualCoordCount = 0;
                for (int i = 0; i < idxs.Length; i++)
                {
                    var found = ct.TupleCoordinates.TryGetValue(i, out IVariable<int> v);
                    if (found)
                    {
                        actualCoordCount++;
                    }

                    if (idxs[i] == -1)
                    {   // only matches if nothing there in tuple
                        if (found)
                        {
                            return false;
                        }

                        continue;
                    }

                    if (found)
                    {   // only matches if match index, as fail secondary
                        // v.Value has a base 1 index, need to convert to base 0
                        if (v.Value != idxs[i]+1)
                        {
                            return false;
                        }
                    }
                    else if (exactMatch)
                    {
                        return false;
                    }
                }

                // Coordinates on axes beyond the searched ones also fail the match, so a tuple
                // must not ask for more than is searched.
                if (actualCoordCount < ct.TupleCoordinates.Count)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Find a customised tuple given the position on the axis
            /// </summary>
            /// <param name="axis">The axis</param>
            /// <param name="idx">zero-based position in the axis</param>
            /// <param name="type">the type of the customsied tuple required</param>
            /// <returns>The customised tuple or null if there is none</returns>
            public CustomisedTuple FindByTuple(int axis, int idx, CustomisedTuple.Types type = CustomisedTuple.Types.Series)
            {
                if (Count == 0) return null;

                return FindByTuple(PositionToTuple(axis, idx), type);
            }

            /// <summary>
            /// Find a customised tuple given the list of members that make up the tuple
            /// </summary>
            /// <param name="tuple">The tuple (list of member uniquenames)</param>
            /// <param name="type">the type of the customisation (Area or Series)</param>
            /// <returns>The customised tuple or null if there is none</returns>
            public CustomisedTuple FindByTuple(IList<string> tuple, CustomisedTuple.Types type = CustomisedTuple.Types.Series)
            {
                if (Count == 0) return null;

                string[] sorted_tuple = new string[tuple.Count];
                for (int i = 0; i < tuple.Count; i++)
                {
                    sorted_tuple[i] = tuple[i];
                }

                // Change from v10.0.016 - must sort the tuple (can find it much easier) and compare ordinally with the 
                //                         sorted customisedtuples.
                Array.Sort(sorted_tuple);

                foreach (var ct in this.Where(c => c.Type == type))
                {
                    List<string> t2 = ct.Tuple.Selections.OrderBy(mem => mem.UniqueName).Select(mem => mem.UniqueName).ToList();

                    if (TalmeVio.Collections.IList.Equals(sorted_tuple, t2.ToList()))
                    {
                        return ct;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Contains formatting information when the columns take on certain values
        /// </summary>
        public class CustomisedTuple : SerialisableObject
        {
            /// <summary>
            /// Inits a new instance of a CustomisedTuple
            /// </summary>
            public CustomisedTuple()
            {
                Type = Types.Series;
                Tuple = new TalmeVio.Data.ReportDefinition.Tuple();
            }

            public enum Types
            {
                /// <summary>
                /// a series (i.e. colum on the col axis)
                /// </summary>
                Series,
                /// <summary>
                /// the x axis labels axislabels for the type of
                /// </summary>
                AxisLabel,
                /// <summary>
                /// requested members ('tuple') used to customise at a datapoint level as well as...
                /// </summary>
                DataPoint,
                /// <summary>
                /// draw the x axis in a different style. to style the y axis etc, the iteam on the x axis is still likely to be 'Total' for example. so we're effectively grouping series
                /// </summary>
                AxisLine,
                /// <summary>
                /// different positions in tuple to allow/account for elemnts on later parts of the axis. (not supported in core chart text at the moment
                /// </summary>
                DataPointForSeriesType,
                Area,
                AreaForSeriesType,
                IbcsType,
                ChartAreaIbcsType,
                ChartAreaLightnessAdjustment,
                CategoryIsTotal,
                ChartArea,
                Categories
            }

            /// <summary>
            /// Specifies the scope for the customisation
            /// </summary>
            public enum ApplyToTypes
            {
                Self,
                SelfAndAfter,
                All
            }

            /// <summary>
            /// Sets the scope of the customisation - the Self option applies settings to this tuple only. SelfAndAfter applies the customisation to this tuple, and all tuples after it.
            /// </summary>
            public ApplyToTypes ApplyTo { get; set; }

            /// <summary>
            /// Gets the type of the customised tuple.  Either applies to a series (i.e. to the tuple of a column or row) or the x axis labels
            /// </summary>
            public Types Type { get; set; }

            /// <summary>
            /// Readable shorthand - always null if empty or whitespace
            /// </summary>
            public bool IsEmpty { get { return Type == Types.Series && (SeriesTemplate == null || SeriesTemplate.IsEmpty) && Format == null; } }

            /// <summary>
            /// Gets the tuple that defines the series
            /// </summary>
            public TalmeVio.Data.ReportDefinition.Tuple Tuple { get; private set; }

            /// <summary>
            /// To be able to compare any of those given tuples against their index, we need to store the indexes here, when reading in the tuple.
            /// </summary>
            public Dictionary<int, IVariable<int>> TupleCoordinates { get; set; }

            /// <summary>
            /// Gets the axis that the label or series is stylised on
            /// </summary>
            public AxisType Axis { get; set; }

            /// <summary>
            /// Get's the customisation for the series
            /// </summary>
            public CustomSeriesTemplate SeriesTemplate { get; set; }

            /// <summary>
            /// Gets the formatting for the group or x axis label point
            /// </summary>
            public CellFormat Format { get; set; }

            #region SerialisableObject Implementation
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("customisedtuple");
                writer.WriteAttributeString("type", ((int)Type).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("applyto", ((int)ApplyTo).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("axis", ((int)Axis).ToString(CultureInfo.InvariantCulture));

                // Coordinates replace the member tuple when set, so only one of the two is ever
                // saved.
                if (this.TupleCoordinates != null)
                {
                    writer.WriteStartElement("tuplecoords");
                    foreach(var kv in this.TupleCoordinates)
                    {
                        writer.WriteStartElement("coord");
                        writer.WriteAttributeString("axis", kv.Key.ToString(CultureInfo.InvariantCulture));
                        kv.Value.WriteXml(writer, "idx");
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                else
                {
                    Tuple.WriteXml(writer);
                }

                if (SeriesTemplate != null && !SeriesTemplate.IsEmpty)
                {
                    SeriesTemplate.WriteXml(writer);
                }

                if (Format != null)
                {
                    Format.WriteXml(writer);
                }
                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "customisedtuple")
                {
                    throw new Exception("Unexpected Node");
                }

                bool empty = reader.IsEmptyElement;
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "type": Type = (Types)int.Parse(reader.Value, CultureInfo.InvariantCulture); break;
                        case "applyto": ApplyTo = (ApplyToTypes)int.Parse(reader.Value, CultureInfo.InvariantCulture); break;
                        case "axis": Axis = (AxisType)Convert.ToInt32(reader.Value); break;
                    }
                }

                // move to next element if we're at end ("read through" xml doc)
                if (empty)
                {
                    reader.Read();
                    return;
                }

                // read next node which should be a child
                reader.Read();
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "customisedtuple":
                            reader.Read();
                            return;

                        case "tuple":
                            Tuple.ReadXml(reader);
                            break;

                        case "customseriestemplate":
                            SeriesTemplate = new CustomSeriesTemplate();
                            SeriesTemplate.ReadXml(reader);
                            break;

                        case "format":
                            Format = new CellFormat();
                            Format.ReadXml(reader);
                            break;

                        case "tuplecoords":
                            ReadTupleCoordinates(reader);
                            break;

                        default:
                            reader.Skip();
                            break;
                    }
                }
            }

            private void ReadTupleCoordinates(XmlReader reader)
            {
                TupleCoordinates = new Dictionary<int, IVariable<int>>();
                if (reader.LocalName != "tuplecoords")
                {
                    throw new Exception("Unexpected Node");
                }

                if (reader.IsEmptyElement)
                {
                    reader.Read();
                    return;
                }

                reader.Read();
                int axis = -1;
                IVariable<int> v = null;
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "tuplecoords": reader.Read(); return;

                        case "coord":
                            {
                                // A coord start tag records the axis. The matching end tag stores
                                // the index read in between, then resets both, so a coord missing
                                // either part is dropped.
                                if (reader.IsStartElement())
                                {
                                    // we're about to start the next axis coord
                                    axis = int.Parse(reader.GetAttribute("axis"), CultureInfo.InvariantCulture);
                                }
                                else
                                {
                                    // we've just finished the axis coord
                                    if (axis != -1 && v != null)
                                    {
                                        TupleCoordinates[axis] = v;
                                    }
                                    axis = -1;
                                    v = null;
                                }
                                reader.Read();
                            }
                            break;
                        default:
                            if (ReadUnknownElement(reader) is IVariable unknown_element)
                            {
                                if (unknown_element.Name == "idx")
                                {
                                    v = unknown_element as IVariable<int>;
                                }
                            }
                            break;
                    }
                }
            }
            #endregion
        }
        #endregion
    }
}
