/*
 * Holds an abstract spreadsheet sheet together with the report objects placed on it: grids,
 * tables, query generators, charts, maps, slicers, viewports, Power BI items and a dashboard, each
 * kept in its own collection. The concrete sheet supplies cell access, formula evaluation and the
 * actual micro-chart drawing through abstract members. The public AddMicro* wrappers here read
 * positional string parameters through MicroChartBase helpers, work out missing scale bounds from
 * the argument values, optionally draw an axis through AddMicroAxisChart, and then call the
 * matching abstract chart method. ReadXml and WriteXml move the collections to and from a "sheet"
 * element, and Copy reuses that XML to carry the objects onto a copied sheet. Equality and hashing
 * rest only on the owning Workbook and the Name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;


using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Extensions;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.Freestyle;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.Shapes;
using TalmeVio.Model.Widgets;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// This is an abstract class detailing a worksheet.
    /// </summary>
    [DebuggerDisplay("Name = {Name}")]
    [SerialisationHelper("sheet", "Worksheet")]
    public abstract class Worksheet : SerialisableObject, IWorksheet, System.IDisposable
    {
        #region Abstract members
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [SerialisationHelper("name", "Worksheet name", true)]
        public abstract string Name { get; set; }
        /// <summary>
        /// The cells on this worksheet.
        /// </summary>
        public abstract Range Cells { get; }
        /// <summary>
        /// Gets the used range.
        /// </summary>
        public abstract Range UsedRange { get; }
        /// <summary>
        /// The abstract members below are supplied by the concrete sheet. The concrete helpers
        /// further down (GetCellAt, RangeFromRectangle, CellsForScale and the micro-chart wrappers)
        /// are built entirely on Cells, MaxColumns, MaxRows, EvaluateRange and these Add* methods.
        /// </summary>
        public abstract Point GetSplitInfo();
        /// <summary>
        /// EvaluateRangeAndDollaring and UpdateRangeParameters both call this and treat a null
        /// result as "not a range", so an implementation can return null for text that does not
        /// resolve.
        /// </summary>
        public abstract Range EvaluateRange(string Formula);
        public abstract object EvaluateValue(string Formula);
        /// <summary>
        /// MaxColumns and MaxRows bound the column and row scans in GetCellAt and the clipping in
        /// RangeFromRectangle and ChectRectangleFitsOnSheet; cell indexes run from 0 to these
        /// values minus one.
        /// </summary>
        public abstract int MaxColumns { get; }
        public abstract int MaxRows { get; }
        public abstract INameCollection Names { get; }
        public abstract IShapeCollection Shapes { get; }
        public abstract IChartObjectCollection ChartObjects { get; }
        public abstract Visibility Visible { get; set; }
        public abstract void AutoFitColumns(int Column, int Width);
        public abstract void AutoFitColumns(params int[] Columns);
        public abstract void AutoFitRows(int Row, int Height);
        public abstract void AutoFitRows(params int[] Rows);
        public abstract void InsertRows(int row1Offset, int row2Offset, InsertedValueHandling valueHandling);
        public abstract void DeleteRows(int row1Offset, int row2Offset);
        public abstract void InsertColumns(int column1Offset, int column2Offset, InsertedValueHandling valueHandling);
        public abstract void DeleteColumns(int column1Offset, int column2Offset);
        public abstract void InsertCells(int row1Offset, int column1Offset, int row2Offset, int column2Offset, InsertShiftDirection direction, InsertedValueHandling valueHandling);
        public abstract void DeleteCells(int row1Offset, int column1Offset, int row2Offset, int column2Offset, DeleteShiftDirection direction);
        public abstract void CopyCells(int row1OffsetFrom, int column1OffsetFrom, int row2OffsetFrom, int column2OffsetFrom, int row1OffsetTo, int column1OffsetTo, int row2OffsetTo, int column2OffsetTo);
        /// <summary>
        /// Each Add* chart method receives values already resolved by a public wrapper further
        /// down, which reads every positional parameter with an explicit default and derives
        /// missing minimum and maximum scale values from the argument data before calling in.
        /// </summary>
        public abstract void AddMicroPieChart(IList<string> parameters, MicroPieArguments Arguments, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, string label);
        public abstract void AddMicroIconChart(IList<string> parameters, MicroIconArguments Arguments, string iconSet, string operatorSet, int rangeCount, double Border1, double Border2, double Border3, double Border4, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int RangeOrder, string label, int colourCount, string colourOperatorSet, double colourBorder1, double colourBorder2, double colourBorder3, double colourBorder4, int colourOrder);
        public abstract void AddBulletGraphChart(IList<string> parameters, MicroBulletArguments Arguments, int ColourPerformance, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int bulletGraphType, float Width, int ColourReference, double referenceValue, int ColourProjection, double projectionValue, int ColourReference2, double reference2Value, double[] rangeOrder, double[] QualativeRanges);
        public abstract void AddMicroBarChart(IList<string> parameters, MicroBarArguments Arguments, long LongestBarLength, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, int DataLabelAlign, int ColourDataLabel, string FormatString, string FontName, float FontSize, bool IsStacked, bool ShowZeroBars, double min, double max, InCellInLineAxisType inlineAxisType);
        public abstract void AddMicroWaterfallChart(IList<string> parameters, MicroWaterfallArguments Arguments, int length, int ColourPos, int ColourNeg, int ColourPosTotal, int ColourNegTotal, int DataLabelAlign, int ColourDataLabel, string FormatString, string FontName, float FontSize, double min, double max, int inlineAxisType);
        public abstract void AddMicroBoxChart(IList<string> parameters, MicroBoxArguments Arguments, long Length, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, double[][] Percentiles, double? min, double? max, InCellBoxValType whiskerType, InCellBoxValType dotType, double?[][] vals1, int colorVals1, double?[][] vals2, int colorVals2, InCellBoxMarkerType oVal1Type, InCellBoxMarkerType oVal2Type);
        public abstract void AddSparkCandle(IList<string> parameters, SparkCandleArguments Arguments, long Length, int Colour1, int Colour2, int Colour3, double? min, double? max);
        public abstract void AddSparkDotPlot(IList<string> parameters, MicroDotArguments Arguments, long Length, int plotType, int stackType, int stackValueType, double?[][] stackValues, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, double min, double max, double ymin, double ymax);
        /// <summary>
        /// min and max are passed by ref, so the implementation may widen or round them.
        /// AddMicroBox, AddSparkDotPlot, AddLolliPlot and AddMicroBar pass the possibly adjusted
        /// values on to their chart call afterwards; AddMicroBullet does not reuse them.
        /// </summary>
        public abstract void AddMicroAxisChart(List<Point> list, ref double min, ref double max, double units, long LongestBarLength, int axisType, bool blnAutoRoundMinMax, bool autoUnits, int numberTickmarks, string numberFormatTickmarkLabel, string label);
        public abstract void AddMicroWinLoseChart(IList<string> parameters, MicroWinLoseArguments arguments, int ColourWin, int ColourLose, int ColourDraw);
        public abstract void AddMicroColumn(IList<string> parameters, MicroColumnArguments arguments, int ColourBar, int ColourBarNegative, int ColourPeriod, int ColourPeriodNegative, int PeriodLength, int ColourOpen, int ColourClose, int ColourLow, int ColourHigh, int ColourRefValue, bool useAverageForReference, double[] referenceValues, bool UseMin, double MinVal, bool UseMax, double MaxVal, int columnWidth);
        public abstract void AddSparkLine(IList<string> parameters, MicroLineArguments arguments, int ColourLine, int ColourPoint, int ColourPeriod, int PeriodLength, int LineType, int ScaleFactor, int ColourOpen, int ColourClose, int ColourLow, int ColourHigh, int ColourNmlBand, bool UseStdDevForLower, double[][] lowerBounds, bool UseStdDevForUpper, double[][] upperBounds, double StdDevFactor, int ColourRefValue, bool useAverageForReference, double[][] RefVals, bool UseMin, double MinVal, bool UseMax, double MaxVal, int missingValueHandling, int ColourArea, int ColourNegPoint, InCellBandType bandingType, double?[][] bandingValues, int[] bandingColours, double[][] percentiles);
        public abstract void AddSparkHorizon(IList<string> parameters, MicroLineArguments arguments, int[] Colours, int[] ColourNegatives, int ScaleFactor, bool UseMin, double MinVal, bool UseMax, double MaxVal, int missingValueHandling, bool blnFlipped);
        public abstract void AddLolliPlot(IList<string> parameters, MicroLolliplotArguments Arguments, int ColourBar, int ColourPop, int ColourNegBar, int ColourNegPop, float Width, double min, double max, int ColourRef, bool blnSquare, InCellBarLabelType dataLabelAlignment, int datalabelcolor, string formatstring, string oFontName, float fontsize, InCellInLineAxisType inlineaxistype);
        public abstract void AddCompareChart(IList<string> parameters, MicroCompareChartArguments Arguments, int ColourVal1, int ColourVal2, int ColourNegVal1, int ColourNegVal2, float Width, double min, double max);
        public abstract void AddHeatMapChart(IList<string> parameters, MicroHeatmapArguments Arguments, string label);
        public abstract void AddFormattedComment(Point outputpt, CubeComment comment);
        #endregion

        /// <summary>
        /// Created by the property initialiser, so it already exists when the constructor body
        /// runs. EmbeddedObjects enumerates it, and ReadXml fills it from a "freestyleReports"
        /// element.
        /// </summary>
        public TalmeVio.Model.Freestyle.FreestyleReportCollection FreestyleReports
        {
            get;
            private set;
        } = new TalmeVio.Model.Freestyle.FreestyleReportCollection();
        /// <summary>
        /// Default constructor - creates the collections
        /// </summary>
        public Worksheet(Workbook workbook)
        {
            // Only Grids, Tables, QueryGenerators, CellGrid, GridComments, TrackChangesAreas and
            // RequiredObjects are created here. The other collections have protected setters and
            // are left to the subclass, and ReadXml, WriteXml, FloatingObjects, DataSourcedObjects
            // and Dispose read them directly. The workbook argument is not stored; Workbook is set
            // through its protected setter.
            Grids = new GridCollection();
            Tables = new TableCollection();
            QueryGenerators = new QueryGeneratorCollection();
            CellGrid = new ShiftableGrid<CellInfo>();
            GridComments = new Dictionary<Point, TalmeVio.Model.CubeComments.CubeComment>();
            TrackChangesAreas = new TrackChangesAreaCollection();
            RequiredObjects = new RequiredObjectInformation();
            // Starts as true; callers change it afterwards when they need to.
            ControlsCreated = true; // by default
        }

        /// <summary>
        /// Gets the workbook this sheet belongs to.
        /// </summary>
        public Workbook Workbook { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether this sheet is still valid.
        /// </summary>
        public virtual bool IsValid
        {
            // A sheet counts as valid only when reading Name succeeds and returns a non-empty
            // string.
            get
            {
                try
                {
                    // A null Name throws here on Length and, like any exception the concrete Name
                    // getter raises, is turned into false by the catch below.
                    return Name.Length > 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool ControlsCreated { get; set; }

        /// <summary>
        /// Gets or sets the comment parameters.
        /// </summary>
        public WorkbookCommentParametersCollection CommentParameters { get; set; }

        #region Eval methods - range/value
        /// <summary>
        /// Evaluate the range given by the formula and record which parts of the
        /// address are absolute and whether it contains a sheet name.
        /// </summary>
        /// <param name="Formula"></param>
        /// <returns></returns>
        public Range EvaluateRangeAndDollaring(string Formula)
        {
            // The range is resolved first. When EvaluateRange returns null, that null is returned
            // unchanged and the formula text is not scanned for dollar signs at all.
            Range cell = EvaluateRange(Formula);
            if (cell != null)
            {
                // We also need to know where any dollar signs were
                bool bRowAbsolute = false;
                bool bColumnAbsolute = false;
                bool bContainsSheet;
                // Range.CheckAbsoluteReferences reads the formula text itself. This step is
                // separate from EvaluateRange, which resolves only where the range is and does not
                // report how the address was written.
                Range.CheckAbsoluteReferences(Formula, out bRowAbsolute, out bColumnAbsolute, out bContainsSheet);
                // The flags are stored on the returned Range, so the caller gets the
                // absolute-reference information and the sheet-name flag together with the range.
                cell.RowAbsolute = bRowAbsolute;
                cell.ColumnAbsolute = bColumnAbsolute;
                cell.SheetNameInAddress = bContainsSheet;
            }
            return cell;
        }

        #endregion

        #region Cell Comments
        /// <summary>
        /// This dictionary is accessed to add and remove cell comments (*CELLQUERY_COMMENT()) from the Queries.
        /// </summary>
        public Dictionary<Point, CubeComment> GridComments { get; private set; }
        #endregion

        /// <summary>
        /// Returns the cell at a certain position
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public Range GetCellAt(PointF pt)
        {
            // Forwards to the double overload, so the float coordinates are measured in the same
            // column and row units.
            return GetCellAt(pt.X, pt.Y);
        }

        /// <summary>
        /// Returns the cell at a certain position.
        /// <para>Each position is defined as distance into the worksheet - for the x, it is measured in columns and for the y,
        /// it is measured in rows.</para>
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public Range GetCellAt(double x, double y)
        {
            // Negative coordinates are rejected with an ArgumentOutOfRangeException that carries
            // no parameter name.
            if (x < 0 || y < 0)
                throw new ArgumentOutOfRangeException();

            // Both indexes start at 0 and change only when a match is found. A coordinate past the
            // total width of all MaxColumns columns, or the total height of all MaxRows rows,
            // therefore falls back to column or row 0. For example, with two columns of widths 10
            // and 20, x = 40 returns column 0.
            int nColumn = 0;
            int nRow = 0;
            double dtotalWidth = 0;
            double dtotalHeight = 0;

            for (int n = 0; n < MaxColumns; n++)
            {
                // Column widths are read from row 0 and row heights from column 0, so each column
                // is treated as having a single width and each row a single height. Every call
                // walks the columns from the start, so its cost grows with the column index being
                // sought.
                double dwidth = Cells[0, n].Width;
                // Each column covers the half-open interval [start, start + width). With widths 10
                // and 20, x = 25 first tests [0, 10), then [10, 30), and matches column 1. x = 10
                // lands in column 1, not column 0. A zero-width column has an empty interval and
                // can never match.
                if (x >= dtotalWidth && x < dtotalWidth + dwidth)
                {
                    nColumn = n;
                    break;
                }
                dtotalWidth += dwidth;
            }

            for (int n = 0; n < MaxRows; n++)
            {
                double dheight = Cells[n, 0].Height;
                if (y >= dtotalHeight && y < dtotalHeight + dheight)
                {
                    nRow = n;
                    break;
                }
                dtotalHeight += dheight;
            }

            // Cells is indexed row first, then column.
            return Cells[nRow, nColumn];
        }

        #region Properties
        /// <summary>
        /// Gets the query tables.
        /// </summary>
        /// <value>
        /// The query tables.
        /// </value>
        public QueryTableCollection QueryTables { get; protected set; }

        /// <summary>
        /// Gets the grids.
        /// </summary>
        /// <value>
        /// The grids.
        /// </value>
        [SerialisationHelper("grids", "Grids in the worksheet")]
        public GridCollection Grids { get; private set; }
        /// <summary>
        /// Gets the tables.
        /// </summary>
        /// <value>
        /// The tables.
        /// </value>
        public TableCollection Tables { get; private set; }
        /// <summary>
        /// Gets the query generators.
        /// </summary>
        /// <value>
        /// The query generators.
        /// </value>
        public QueryGeneratorCollection QueryGenerators { get; private set; }
        /// <summary>
        /// Gets the small multiple charts.
        /// </summary>
        /// <value>
        /// The small multiple charts.
        /// </value>
        public SmallMultipleChartCollection SmallMultipleCharts { get; protected set; }
        /// <summary>
        /// Gets the business charts.
        /// </summary>
        /// <value>
        /// The business charts.
        /// </value>
        public BusinessChartCollection BusinessCharts { get; protected set; }
        /// <summary>
        /// Gets the maps.
        /// </summary>
        /// <value>
        /// The maps.
        /// </value>
        public MapCollection Maps { get; protected set; }
        /// <summary>
        /// Treemaps takes part in FloatingObjects and DataSourcedObjects and is read and written by
        /// the XML methods, so a subclass must assign it like the other protected-set collections.
        /// </summary>
        public TreemapCollection Treemaps { get; protected set; }
        /// <summary>
        /// Gets the comment frame.
        /// </summary>
        /// <value>
        /// The comment frame.
        /// </value>
        public CommentFrameCollection CommentFrames { get; protected set; }
        /// <summary>
        /// Gets the repeaters.
        /// </summary>
        /// <value>
        /// The repeaters.
        /// </value>
        public RepeaterCollection Repeaters { get; protected set; }
        /// <summary>
        /// Gets the power bi reports.
        /// </summary>
        /// <value>
        /// The power bi reports.
        /// </value>
        public TalmeVio.Model.PowerBI.ReportCollection PowerBIReports { get; protected set; }
        /// <summary>
        /// Gets the power bi dashboards.
        /// </summary>
        /// <value>
        /// The power bi dashboards.
        /// </value>
        public TalmeVio.Model.PowerBI.DashboardCollection PowerBIDashboards { get; protected set; }
        /// <summary>
        /// Gets the power bi tiles.
        /// </summary>
        /// <value>
        /// The power bi tiles.
        /// </value>
        public TalmeVio.Model.PowerBI.TileCollection PowerBITiles { get; protected set; }
        /// <summary>
        /// Gets the power bi display objects.
        /// </summary>
        /// <value>
        /// The power bi display objects.
        /// </value>
        public IEnumerable<DisplayObject> PowerBIDisplayObjects
        {
            // The sequence is built lazily: reports first, then dashboards, then tiles. All three
            // collections must be assigned before it is enumerated.
            get { return PowerBIReports.Cast<DisplayObject>().Concat<DisplayObject>(PowerBIDashboards).Concat<DisplayObject>(PowerBITiles); }
        }
        /// <summary>
        /// Gets the dimension slicer lists.
        /// </summary>
        /// <value>
        /// The dimension slicer lists.
        /// </value>
        public DimensionSlicerListCollection DimensionSlicerLists { get; protected set; }
        /// <summary>
        /// Gets the dimension slicers.
        /// </summary>
        /// <value>
        /// The dimension slicers.
        /// </value>
        public DimensionSlicerCollection DimensionSlicers { get; protected set; }
        /// <summary>
        /// Gets all dimension slicers.
        /// </summary>
        /// <value>
        /// All dimension slicers.
        /// </value>
        public IEnumerable<DimensionSlicer> AllDimensionSlicers
        {
            // Union merges the sheet's own DimensionSlicers with the Slicer of each entry inside
            // every DimensionSlicerList and removes duplicates with default equality. A slicer
            // held both directly and inside a list is yielded once, at its first position.
            get { return System.Linq.Enumerable.Union(DimensionSlicers, ((IEnumerable<DimensionSlicerList>) DimensionSlicerLists).SelectMany(delegate (DimensionSlicerList list) {
                return ((IEnumerable<WorkbookDimensionSlicer>) list.Slicers).Select(delegate (WorkbookDimensionSlicer ws) {
                    return ws.Slicer;
                });
            })); }
        }
        /// <summary>
        /// Gets the parameters.
        /// </summary>
        /// <value>
        /// The parameters.
        /// </value>
        public ParameterCollection Parameters
        {
            // Neither ReadXml nor WriteXml in this class reads or writes Parameters, so its
            // contents are not carried by the sheet XML or by Copy.
            get; protected set;
        }
        /// <summary>
        /// Gets the pagers.
        /// </summary>
        /// <value>
        /// The pagers.
        /// </value>
        public PagerCollection Pagers
        {
            get; protected set;
        }
        /// <summary>
        /// Gets the picture links.
        /// </summary>
        /// <value>
        /// The picture links.
        /// </value>
        public PictureLinkCollection PictureLinks
        {
            // PictureLinks is read and written by the XML methods but is not part of
            // EmbeddedObjects, DataSourcedObjects or FloatingObjects.
            get; protected set;
        }
        /// <summary>
        /// Gets the paged viewports.
        /// </summary>
        /// <value>
        /// The paged viewports.
        /// </value>
        public PagedViewportCollection PagedViewports
        {
            get; protected set;
        }
        /// <summary>
        /// Gets the viewports.
        /// </summary>
        /// <value>
        /// The viewports.
        /// </value>
        public ViewportCollection Viewports
        {
            get; protected set;
        }
        /// <summary>
        /// Gets the viewports with trigger.
        /// </summary>
        /// <value>
        /// The viewports with trigger.
        /// </value>
        public ViewportWithTriggerCollection ViewportsWithTrigger
        {
            // Viewports held here reach AllViewports through each entry's Viewport. They are not
            // part of VisibleViewports, AllViewportsAndContainers or FloatingObjects.
            get; protected set;
        }
        /// <summary>
        /// Gets the annotated viewports.
        /// </summary>
        /// <value>
        /// The annotated viewports.
        /// </value>
        public AnnotatedViewportCollection AnnotatedViewports
        {
            get; protected set;
        }
        /// <summary>
        /// Gets the widget containers.
        /// </summary>
        /// <value>
        /// The widget containers.
        /// </value>
        public WidgetContainerCollection WidgetContainers
        {
            get; protected set;
        }
        #endregion

        #region Collections of Objects
        /// <summary>
        /// Gets the grids.
        /// </summary>
        /// <param name="ws">The WS.</param>
        /// <returns></returns>
        public static IList<Grid> GetGrids(Worksheet ws)
        {
            // These static accessors expose the typed collections as IList<T>, which needs each
            // collection type to implement that interface.
            return ws.Grids;
        }
        /// <summary>
        /// Gets the tables.
        /// </summary>
        /// <param name="ws">The WS.</param>
        /// <returns></returns>
        public static IList<Table> GetTables(Worksheet ws)
        {
            return ws.Tables;
        }
        /// <summary>
        /// Gets the small multiple charts.
        /// </summary>
        /// <param name="ws">The WS.</param>
        /// <returns></returns>
        public static IList<SmallMultipleChart> GetSmallMultipleCharts(Worksheet ws)
        {
            return ws.SmallMultipleCharts;
        }
        /// <summary>
        /// Gets the business charts.
        /// </summary>
        /// <param name="ws">The ws.</param>
        /// <returns></returns>
        public static IList<BusinessChart> GetBusinessCharts(Worksheet ws)
        {
            return ws.BusinessCharts;
        }
        /// <summary>
        /// Gets the small maps.
        /// </summary>
        /// <param name="ws">The WS.</param>
        /// <returns></returns>
        public static IList<Map> GetSmallMaps(Worksheet ws)
        {
            // Returns Maps, the same collection that GetMaps returns.
            return ws.Maps;
        }
        /// <summary>
        /// Gets the treemaps.
        /// </summary>
        /// <param name="ws">The WS.</param>
        /// <returns></returns>
        public static IList<Treemap> GetTreemaps(Worksheet ws)
        {
            return ws.Treemaps;
        }
        /// <summary>
        /// Gets the repeaters.
        /// </summary>
        /// <param name="ws">The WS.</param>
        /// <returns></returns>
        public static IList<Repeater> GetRepeaters(Worksheet ws)
        {
            return ws.Repeaters;
        }
        /// <summary>
        /// Gets the maps.
        /// </summary>
        /// <param name="ws">The ws.</param>
        /// <returns></returns>
        public static IList<Map> GetMaps(Worksheet ws)
        {
            return ws.Maps;
        }
        /// <summary>
        /// Gets the slicers.
        /// </summary>
        /// <param name="ws">The WS.</param>
        /// <returns></returns>
        public static IList<DimensionSlicer> GetSlicers(Worksheet ws)
        {
            // Returns only the sheet's own DimensionSlicers. Slicers held inside
            // DimensionSlicerLists are reached through AllDimensionSlicers or DataSourcedObjects
            // instead.
            return ws.DimensionSlicers;
        }
        /// <summary>
        /// Gets the viewports.
        /// </summary>
        /// <param name="ws">The ws.</param>
        /// <returns></returns>
        public static IList<Viewport> GetViewports(Worksheet ws)
        {
            // Returns only the plain Viewports collection. AllViewports also includes viewports
            // behind triggers and inside paged viewports.
            return ws.Viewports;
        }
        /// <summary>
        /// Gets the paged viewports.
        /// </summary>
        /// <param name="ws">The ws.</param>
        /// <returns></returns>
        public static IList<PagedViewport> GetPagedViewports(Worksheet ws)
        {
            return ws.PagedViewports;
        }
        /// <summary>
        /// Gets the pagers.
        /// </summary>
        /// <param name="ws">The ws.</param>
        /// <returns></returns>
        public static IList<Pager> GetPagers(Worksheet ws)
        {
            return ws.Pagers;
        }
        /// <summary>
        /// Gets the query generators.
        /// </summary>
        /// <param name="ws">The ws.</param>
        /// <returns></returns>
        public static IList<QueryGenerator> GetQueryGenerators(Worksheet ws)
        {
            return ws.QueryGenerators;
        }
        #endregion
        #region Enumerators
        /// <summary>
        /// Gets the embedded objects.
        /// </summary>
        /// <value>
        /// The embedded objects.
        /// </value>
        public IEnumerable<IEmbeddedObject> EmbeddedObjects
        {
            // A lazy iterator over grids, tables, query generators and freestyle reports, in that
            // order. Copy walks this sequence to re-anchor every object on the new sheet, so a new
            // kind of cell-anchored object needs adding here to be relocated.
            get
            {
                foreach (var grid in Grids)
                    yield return grid;
                foreach (var tbl in Tables)
                    yield return tbl;
                foreach (var query in QueryGenerators)
                    yield return query;
                foreach (var rep in FreestyleReports)
                    yield return rep;
            }
        }
        /// <summary>
        /// Gets the data sourced objects.
        /// </summary>
        /// <value>
        /// The data sourced objects.
        /// </value>
        public IEnumerable<IDataSourcedObject> DataSourcedObjects
        {
            // Yields each table immediately followed by the slicers from its data-entry column
            // settings that are restricted by Slicer, but only when EnableDataEntry is set. There
            // is no de-duplication here: a slicer both in DimensionSlicers and in a slicer list is
            // yielded twice, unlike in AllDimensionSlicers.
            get
            {
                foreach (var grid in Grids)
                    yield return grid;
                foreach (var tbl in Tables)
                {
                    yield return tbl;

                    if (tbl.EnableDataEntry)
                    {
                        foreach (var item in tbl.DataEntryOptions.ColumnSettings)
                        {
                            if (TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer == item.RestrictionType)
                                yield return item.Slicer;
                        }
                    }
                }
                foreach (var query in QueryGenerators)
                    yield return query;

                foreach (var slicer in DimensionSlicers)
                    yield return slicer;

                foreach (var map in SmallMultipleCharts)
                    yield return map;

                foreach (var map in BusinessCharts)
                    yield return map;
                foreach (var map in Treemaps)
                    yield return map;
                foreach (var map in Maps)
                    yield return map;
                foreach (var rep in Repeaters)
                    yield return rep;

                // Slicers inside slicer lists come last, after repeaters, so consumers see the
                // sheet-level slicers first.
                foreach (var list in DimensionSlicerLists)
                {
                    foreach (var wds in list.Slicers)
                        yield return wds.Slicer;
                }
            }
        }
        /// <summary>
        /// Gets the linked reports.
        /// </summary>
        /// <value>
        /// The linked reports.
        /// </value>
        public IEnumerable<ILinkedReport> LinkedReports
        {
            // Keeps only data-sourced objects whose DataSourceType is CognosReport, Tm1Report,
            // Range or Cube and that also implement ILinkedReport. Objects failing either test are
            // skipped without error.
            get
            {
                foreach (var o in DataSourcedObjects)
                {
                    if (o.DataSourceType == DataSourceTypes.CognosReport || o.DataSourceType == DataSourceTypes.Tm1Report || o.DataSourceType == DataSourceTypes.Range || o.DataSourceType == DataSourceTypes.Cube)
                    {
                        var iReport = o as ILinkedReport;
                        if (iReport != null)
                            yield return iReport;
                    }
                }
            }
        }
        /// <summary>
        /// Gets the floating objects.
        /// </summary>
        /// <value>
        /// The floating objects.
        /// </value>
        public IEnumerable<IFloatingObject> FloatingObjects
        {
            // Grids, Tables, QueryGenerators, FreestyleReports, PictureLinks and
            // ViewportsWithTrigger are not yielded here. Every collection that is listed must
            // already be assigned, since the iterator reads each in turn.
            get
            {
                foreach (var map in SmallMultipleCharts)
                    yield return map;

                foreach (var map in BusinessCharts)
                    yield return map;

                foreach (var map in Treemaps)
                    yield return map;

                foreach (var rep in PowerBIReports)
                    yield return rep;
                foreach (var rep in PowerBIDashboards)
                    yield return rep;
                foreach (var rep in PowerBITiles)
                    yield return rep;

                foreach (var rep in Repeaters)
                    yield return rep;

                foreach (var map in Maps)
                    yield return map;

                foreach (var map in DimensionSlicers)
                    yield return map;

                foreach (var map in Pagers)
                    yield return map;

                foreach (var map in Viewports)
                    yield return map;
                foreach (var map in PagedViewports)
                    yield return map;

                foreach (var map in DimensionSlicerLists)
                    yield return map;

                foreach (var map in CommentFrames)
                    yield return map;

                foreach (var wc in WidgetContainers)
                    yield return wc;

                foreach (var avp in AnnotatedViewports)
                    yield return avp;
            }
        }
        /// <summary>
        /// Gets all viewports.
        /// </summary>
        /// <value>
        /// All viewports.
        /// </value>
        public IEnumerable<Viewport> AllViewports
        {
            // Order: plain viewports, then the viewport behind each trigger, then every viewport
            // of every paged viewport. All pages are included here, not only the active one.
            get { return System.Linq.Enumerable.Concat<Viewport>(System.Linq.Enumerable.Concat<Viewport>(Viewports, System.Linq.Enumerable.Select<ViewportWithTrigger, Viewport>(ViewportsWithTrigger, delegate (ViewportWithTrigger vpt) {
                return vpt.Viewport;
            })), PagedViewports.SelectMany(delegate (PagedViewport pv) {
                return pv.Viewports;
            })); }
        }
        /// <summary>
        /// Gets all viewports and containers.
        /// </summary>
        /// <value>
        /// All viewports and containers.
        /// </value>
        public IEnumerable<Tuple<object, Viewport>> AllViewportsAndContainers
        {
            // Pairs each viewport with the object that holds it: a plain viewport is paired with
            // itself, and a paged viewport is paired with its ActiveViewport. For example, a paged
            // viewport pv showing v2 gives (pv, v2). Paged viewports with no active viewport are
            // left out, and trigger viewports are not included.
            get { return System.Linq.Enumerable.Concat<Tuple<object, Viewport>>(Viewports.Select(delegate (Viewport vp) {
                return Tuple.Create<object, Viewport>(vp, vp);
            }), PagedViewports.Where(delegate (PagedViewport pv) {
                return pv.ActiveViewport != null;
            }).Select(delegate (PagedViewport pv) {
                return Tuple.Create<object, Viewport>(pv, pv.ActiveViewport);
            })); }
        }
        /// <summary>
        /// Gets the visible viewports.
        /// </summary>
        /// <value>
        /// The visible viewports.
        /// </value>
        public IEnumerable<Viewport> VisibleViewports
        {
            // Selects the same viewports as the second item of AllViewportsAndContainers, in the
            // same order: plain viewports, then the active page of each paged viewport that has
            // one.
            get { return System.Linq.Enumerable.Concat<Viewport>(Viewports, System.Linq.Enumerable.Select<PagedViewport, Viewport>(System.Linq.Enumerable.Where<PagedViewport>(PagedViewports, delegate (PagedViewport pv) {
                return pv.ActiveViewport != null;
            }), delegate (PagedViewport pv) {
                return pv.ActiveViewport;
            })); }
        }
        #endregion
        /// <summary>
        /// Gets all unique identifier objects.
        /// </summary>
        /// <value>
        /// All unique identifier objects.
        /// </value>
        public IEnumerable<IGuidObject> AllGuidObjects
        {
            // Floating objects that implement IGuidObject come first. The dashboard adds only
            // those item contents that are DashboardLabel instances, and only when a Dashboard is
            // set.
            get
            {
                foreach (var fo in FloatingObjects)
                {
                    if (fo is IGuidObject)
                        yield return fo as IGuidObject;
                }

                if (IsDashboard)
                {
                    foreach (var obj in Dashboard.Items.Select((item) => item.ContainedObject).OfType<DashboardLabel>())
                        yield return obj;
                }
            }
        }

        /// <summary>
        /// Tries the find grid chart.
        /// </summary>
        /// <param name="ChartName">Name of the chart.</param>
        /// <param name="grid">The grid.</param>
        /// <param name="chart">The chart.</param>
        /// <returns></returns>
        public bool TryFindGridChart(string ChartName, out Grid grid, out GridChart chart)
        {
            // Linear search in collection order with case-sensitive string equality. When two
            // charts share a name, the first grid holding one wins. On failure both out values are
            // set to null.
            foreach (var g in Grids)
            {
                foreach (var c in g.Charts)
                {
                    if (c.ChartName == ChartName)
                    {
                        grid = g;
                        chart = c;
                        return true;
                    }
                }
            }

            grid = null;
            chart = null;
            return false;
        }
        /// <summary>
        /// Tries the find table chart.
        /// </summary>
        /// <param name="ChartName">Name of the chart.</param>
        /// <param name="tbl">The TBL.</param>
        /// <param name="chart">The chart.</param>
        /// <returns></returns>
        public bool TryFindTableChart(string ChartName, out Table tbl, out TableChart chart)
        {
            // Same search as TryFindGridChart, applied to the charts of each table.
            foreach (var t in Tables)
            {
                foreach (var c in t.Charts)
                {
                    if (c.ChartName == ChartName)
                    {
                        tbl = t;
                        chart = c;
                        return true;
                    }
                }
            }

            tbl = null;
            chart = null;
            return false;
        }

        /// <summary>
        /// Tries the get grid.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <param name="grid">The grid.</param>
        /// <returns></returns>
        public bool TryGetGrid(Point p, out Grid grid)
        {
            // Two passes: first any grid whose area intersects the point, then a grid whose
            // Position equals the point exactly. The anchor cell therefore finds its grid even
            // when Intersects does not report it.
            grid = Grids.FirstOrDefault((g) => g.Intersects(p));
            if (grid == null)
                grid = Grids.FirstOrDefault((g) => g.Position == p);

            return grid != null;
        }

        /// <summary>
        /// Tries the get table.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <param name="tbl">The TBL.</param>
        /// <returns></returns>
        public bool TryGetTable(Point p, out Table tbl)
        {
            // Three passes in priority order: TableArea, then WhereArea, then exact Position. A
            // point that lies in table A's WhereArea and in table B's TableArea resolves to B.
            tbl = Tables.FirstOrDefault((t) => t.TableArea.Contains(p));
            if (tbl == null)
            {
                tbl = Tables.FirstOrDefault((t) => t.WhereArea.Contains(p));
                if (tbl == null)
                    tbl = Tables.FirstOrDefault((t) => t.Position == p);
            }

            return tbl != null;
        }

        /// <summary>
        /// Tries the get query generator.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <param name="gen">The gen.</param>
        /// <returns></returns>
        public bool TryGetQueryGenerator(Point p, out QueryGenerator gen)
        {
            // Unlike grids and tables, there is no fallback on Position; only Intersects is
            // tested.
            gen = QueryGenerators.FirstOrDefault((g) => g.Intersects(p));

            return gen != null;
        }

        /// <summary>
        /// Tries the get freestyle report.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <param name="rep">The rep.</param>
        /// <returns>True if a report was found at the point</returns>
        public bool TryGetFreestyleReport(Point p, out FreestyleReport rep)
        {
            // Matched only by Intersects, in collection order, like the query generators.
            rep = FreestyleReports.FirstOrDefault((g) => g.Intersects(p));

            return rep != null;
        }
        /// <summary>
        /// Ranges from rectangle.
        /// </summary>
        /// <param name="area">The area.</param>
        /// <returns></returns>
        public Range RangeFromRectangle(Rectangle area)
        {
            // The Rectangle's X is the column and Y the row. An empty rectangle, or one starting
            // past the last column or row, yields null. The far corner is clamped to the sheet:
            // with MaxColumns 100, X 95 and width 10 give nColumn2 = min(104, 99) = 99.
            if (area.Width == 0 || area.Height == 0 || area.X >= MaxColumns || area.Y >= MaxRows)
                return null;

            int nRow2 = System.Math.Min(area.Y + area.Height - 1, MaxRows - 1);
            int nColumn2 = System.Math.Min(area.X + area.Width - 1, MaxColumns - 1);
            return Cells[area.Y, area.X, nRow2, nColumn2];
        }
        /// <summary>
        /// Ranges from rectangle.
        /// </summary>
        /// <param name="row1Offset">The row1 offset.</param>
        /// <param name="column1Offset">The column1 offset.</param>
        /// <param name="row2Offset">The row2 offset.</param>
        /// <param name="column2Offset">The column2 offset.</param>
        /// <returns></returns>
        public Range RangeFromRectangle(int row1Offset, int column1Offset, int row2Offset, int column2Offset)
        {
            // Converts inclusive corner offsets to a width and height: rows 2 to 4 give height 4 -
            // 2 + 1 = 3. A second corner one less than the first gives size 0 and therefore null
            // from the overload.
            Rectangle area = new Rectangle(column1Offset, row1Offset, column2Offset - column1Offset + 1, row2Offset - row1Offset + 1);
            return RangeFromRectangle(area);
        }

        /// <summary>
        /// Gets a value indicating whether [protect download].
        /// </summary>
        /// <value>
        /// <c>true</c> if [protect download]; otherwise, <c>false</c>.
        /// </value>
        public bool ProtectDownload { get; set; }

        #region Events
        /// <summary>
        /// Hands the notification to the owning Workbook together with this sheet, so Workbook must
        /// be set before any auto-fit raises it.
        /// </summary>
        protected void OnAfterAutoFit(bool isColumns, int index)
        {
            Workbook.OnAfterAutoFit(this, isColumns, index);
        }

        #endregion

        #region Hierarchy Analysis Filtering
        /// <summary>
        /// Gets the cell grid.
        /// </summary>
        /// <value>The cell grid.</value>
        public ShiftableGrid<CellInfo> CellGrid { get; private set; }
        #endregion

        #region Add Microcharts methods

        /// <summary>
        /// Adds the compare chart.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="arguments">The arguments.</param>
        public void AddCompareChart(IList<string> parameters, MicroCompareChartArguments arguments)
        {
            // Parameter positions: 0 chart type, 1 reference points, 2 bar length, 3 to 6 colours
            // for positive and negative values of each series.
            int nChartType = 0;
            int col1, col2, colNegPos, colNegNeg;

            int nLongestBarLength = 10;
            double[] dRefPoints;

            MicroChartBase.TryGetArgumentInt(this, parameters, 0, 0, out nChartType);
            // double.MaxValue is the default and serves as the "no reference point" marker for an
            // argument; one slot is requested per argument.
            MicroChartBase.TryGetArgumentDoubleArray(this, parameters, 1, double.MaxValue, arguments.Count, out dRefPoints);
            // The bar length is later passed into the Width parameter of the abstract
            // AddCompareChart.
            MicroChartBase.TryGetArgumentInt(this, parameters, 2, 10, out nLongestBarLength);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 3, -1, out col1);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 4, -1, out col2);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 5, -1, out colNegPos);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 6, -1, out colNegNeg);

            double dMin = double.MaxValue;
            double dMax = double.MinValue;

            // Now cycle through args and add refLine and get min and max
            for (int i = 0; i < arguments.Count; i++)
            {
                var compareArg = arguments[i];
                // A reference value already on the argument wins; the parameter value is copied in
                // only when the argument has none.
                if (!compareArg.RefValue.HasValue)
                {
                    if (dRefPoints[i] != double.MaxValue)
                        compareArg.RefValue = dRefPoints[i];
                }

                // The scale covers both values and reference values. For example, values 3 and 8
                // with reference 5 give dMin 3 and dMax 8.
                if (compareArg.Value != null)
                {
                    dMin = System.Math.Min(dMin, compareArg.Value.Value);
                    dMax = System.Math.Max(dMax, compareArg.Value.Value);
                }
                if (compareArg.RefValue != null)
                {
                    dMin = System.Math.Min(dMin, compareArg.RefValue.Value);
                    dMax = System.Math.Max(dMax, compareArg.RefValue.Value);
                }
            }
            // The integer is cast to the enum without a range check, so an unknown number produces
            // an undefined enum value.
            arguments.ChartType = (InCellChartRenderer.CompareChartType)nChartType;
            // The lower bound is clamped to at most zero so bars start at zero: dMin 3 is passed
            // as 0, while dMin -2 stays -2. With no values at all, dMin stays MaxValue and becomes
            // 0, and dMax stays double.MinValue.
            AddCompareChart(parameters, arguments, col1, col2, colNegPos, colNegNeg, nLongestBarLength, dMin < 0 ? dMin : 0, dMax);
        }

        /// <summary>
        /// Adds the micro lines.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="arguments">The arguments.</param>
        public void AddMicroLines(IList<string> parameters, MicroLineArguments arguments)
        {
            // Positions read: 0 to 2 colours, 3 period length, 4 line style, 5 scale factor, 6 to
            // 9 open, close, low and high colours, 10 band colour, 11 and 12 band bounds or
            // banding type, 13 and 14 reference line, 15 and 16 scale bounds, 17 area colour, 18
            // missing-value handling, 20 missing-value option, 21 negative-point colour, 22 to 27
            // banding settings.
            int nLongestBarLength, nColLine, nColPoint, nStyle, nColOpen;
            int nPeriodLength, nColClose, nColLow;
            int nColHigh, nColBand, nColPeriod, nColNegPoint;
            int nColRefLine, nColArea, missingValueHandling, missingValueOption;

            int nColBand1 = -1, nColBand2 = -1, nColBand3 = -1, nColBand4 = -1;

            bool useRefValue;
            bool showBands;
            bool autoScaleMin, autoScaleMax;
            double MinScale, MaxScale;
            double[][] upperbandvalues = null;
            double[][] lowerbandvalues = null;
            bool useStdDevForLower = false;
            bool useStdDevForUpper = false;
            double[][] refLineArray = null;

            MicroChartBase.TryGetArgumentColorInt(this, parameters, 0, -1, out nColLine);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 1, -1, out nColPoint);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 2, -1, out nColPeriod);
            MicroChartBase.TryGetArgumentInt(this, parameters, 3, -1, out nPeriodLength);
            MicroChartBase.TryGetArgumentInt(this, parameters, 4, 1, out nStyle);
            MicroChartBase.TryGetArgumentInt(this, parameters, 5, 1, out nLongestBarLength);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 6, -1, out nColOpen);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 7, -1, out nColClose);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 8, -1, out nColLow);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 9, -1, out nColHigh);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 21, -1, out nColNegPoint);

            // The band colour's presence decides whether normal bands are read at all; the
            // reference colour likewise gates the reference value at position 14.
            showBands = MicroChartBase.TryGetArgumentColorInt(this, parameters, 10, -1, out nColBand);
            useRefValue = MicroChartBase.TryGetArgumentColorInt(this, parameters, 13, -1, out nColRefLine);

            // Despite their names, autoScaleMin and autoScaleMax are true when an explicit bound
            // was parsed. They travel to AddSparkLine as UseMin and UseMax.
            autoScaleMin = MicroChartBase.TryGetArgumentDouble(this, parameters, 15, -1, out MinScale);
            autoScaleMax = MicroChartBase.TryGetArgumentDouble(this, parameters, 16, -1, out MaxScale);

            MicroChartBase.TryGetArgumentColorInt(this, parameters, 17, -1, out nColArea);
            MicroChartBase.TryGetArgumentInt(this, parameters, 18, 1, out missingValueHandling);
            MicroChartBase.TryGetArgumentString(this, parameters, 19, "", out string numberFormat);
            MicroChartBase.TryGetArgumentInt(this, parameters, 20, 0, out missingValueOption);

            // Read the normal bands when a band colour has been given
            if (showBands)
            {
                // Positions 11 and 12 hold the lower and upper band bounds; each read also reports
                // whether that bound uses a standard deviation.
                MicroChartBase.TryGetArgumentNormalBand(this, parameters, 11, out useStdDevForLower, out lowerbandvalues);
                MicroChartBase.TryGetArgumentNormalBand(this, parameters, 12, out useStdDevForUpper, out upperbandvalues);
            }

            bool useAverageForReference = false;
            // "@AVG" or "AVERAGE", in any letter case, selects an average reference. Any other
            // text is tried as a number and wrapped as [[value]]. Text that is neither leaves
            // refLineArray null, so no fixed reference is passed.
            if (useRefValue && MicroChartBase.TryGetArgumentString(this, parameters, 14, "", out string refColValue))
            {
                if (refColValue.ToUpper() == "@AVG" || refColValue.ToUpper() == "AVERAGE")
                {
                    useAverageForReference = true;
                }
                else
                {
                    double tempRefLine;
                    if (MicroChartBase.TryGetArgumentDouble(this, parameters, 14, 0, out tempRefLine))
                    {
                        refLineArray = new double[1][];
                        refLineArray[0] = new double[1];
                        refLineArray[0][0] = tempRefLine;
                    }
                }
            }

            // Missing-value option 1 fills each bound not given explicitly with the true extreme
            // of the non-null values across all arguments, then marks it as used. For example,
            // values {2, null, 7} and {-1} with an explicit maximum of 10 give MinScale -1 and
            // keep 10. If all values are null, the filled bounds stay at MaxValue and MinValue.
            if (missingValueOption == 1)
            {
                if (!autoScaleMin || !autoScaleMax)
                {
                    double min = double.MaxValue;
                    double max = double.MinValue;

                    for (int i = 0; i < arguments.Count; i++)
                    {
                        var vals = arguments[i].Values;
                        if (vals != null)
                        {
                            for (int j = 0; j < vals.Length; j++)
                            {
                                var d = vals[j];
                                if (d.HasValue)
                                {
                                    if (min > d.Value)
                                        min = d.Value;
                                    if (max < d.Value)
                                        max = d.Value;
                                }
                            }
                        }
                    }

                    if (!autoScaleMin)
                    {
                        MinScale = min;
                        autoScaleMin = true;
                    }

                    if (!autoScaleMax)
                    {
                        MaxScale = max;
                        autoScaleMax = true;
                    }
                }
            }

            InCellBandType bandingType = InCellBandType.None;
            System.Nullable<double>[][] bandingValues = null;
            int[] bandColours = null;
            double[][] bandPercentiles = null;
            // Position 11 is read again as text. A value starting with "band" switches on banding:
            // exactly "bandfill" gives Fill, and any other "band..." gives FitToBands.
            if (MicroChartBase.TryGetArgumentString(this, parameters, 11, "", out string bt))
            {
                bt = bt.ToLower();
                if (bt.StartsWith("band"))
                {
                    bandingType = bt == "bandfill" ? InCellBandType.Fill : InCellBandType.FitToBands;
                    if (MicroChartBase.TryGetQualititiveRanges(this, parameters, 22, new double[] { 0 }, out double[] tempBandingValues))
                    {
                        // Banding boundaries are kept only when at least two values were read,
                        // wrapped as one row of nullable doubles; a single boundary leaves
                        // bandingValues null.
                        if (tempBandingValues.Length > 1)
                            bandingValues = new System.Nullable<double>[][] { System.Array.ConvertAll<double, System.Nullable<double>>(tempBandingValues, (val) => new System.Nullable<double>(val)) };
                    }
                    MicroChartBase.TryGetArgumentColorInt(this, parameters, 23, -1, out nColBand1);
                    MicroChartBase.TryGetArgumentColorInt(this, parameters, 24, -1, out nColBand2);
                    MicroChartBase.TryGetArgumentColorInt(this, parameters, 25, -1, out nColBand3);
                    MicroChartBase.TryGetArgumentColorInt(this, parameters, 26, -1, out nColBand4);
                    // The array holds the colours from positions 23, 24, 26 and 25, in that order.
                    bandColours = new int[] { nColBand1, nColBand2, nColBand4, nColBand3 };
                    // Percentiles default to the five quartile points 0, 25, 50, 75 and 100 when
                    // position 27 is absent.
                    MicroChartBase.TryGetQualititiveRanges(this, parameters, 27, new double[] { 0, 25, 50, 75, 100 }, out double[] tempbandPercentiles);
                    bandPercentiles = new double[][] { tempbandPercentiles };
                }
            }

            // The style goes to LineType and the bar length to ScaleFactor. The standard-deviation
            // factor is passed as a fixed 0.
            AddSparkLine(parameters, arguments, nColLine, nColPoint, nColPeriod, nPeriodLength, nStyle, nLongestBarLength, nColOpen, nColClose,
                        nColLow, nColHigh, nColBand, useStdDevForLower, lowerbandvalues, useStdDevForUpper, upperbandvalues, 0, nColRefLine, useAverageForReference,
                        refLineArray, autoScaleMin, MinScale, autoScaleMax, MaxScale, missingValueHandling, nColArea, nColNegPoint, bandingType, bandingValues, bandColours, bandPercentiles);
        }

        /// <summary>
        /// Adds the spark horizon.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="arguments">The arguments.</param>
        public void AddSparkHorizon(IList<string> parameters, MicroLineArguments arguments)
        {
            // Positions 0 to 5 are colours, 6 the scale factor, 7 and 8 the explicit bounds, 9 the
            // missing-value option, 10 a thickness value and 12 the flip flag.
            int nColLine, nColOpen, nLongestBarLength;

            MicroChartBase.TryGetArgumentColorInt(this, parameters, 0, -1, out nColLine);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 1, -1, out int nColPeriod);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 2, -1, out int nColClose);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 3, -1, out int nColLow);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 4, -1, out int nColHigh);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 5, -1, out nColOpen);
            MicroChartBase.TryGetArgumentInt(this, parameters, 6, 1, out nLongestBarLength);

            bool autoScale;
            bool autoScaleMax;

            autoScale = MicroChartBase.TryGetArgumentDouble(this, parameters, 7, -1, out double MinScale);
            autoScaleMax = MicroChartBase.TryGetArgumentDouble(this, parameters, 8, -1, out double MaxScale);

            MicroChartBase.TryGetArgumentInt(this, parameters, 9, 0, out int missingValueOption);
            MicroChartBase.TryGetArgumentInt(this, parameters, 10, 1, out int lineThickness);

            MicroChartBase.TryGetArgumentInt(this, parameters, 12, 0, out int flip);

            // Same bound filling as in AddMicroLines: with option 1, each bound not given
            // explicitly becomes the extreme of the non-null values across all arguments.
            if (missingValueOption == 1)
            {
                if (!autoScale || !autoScaleMax)
                {
                    double min = double.MaxValue;
                    double max = double.MinValue;

                    for (int i = 0; i < arguments.Count; i++)
                    {
                        var vals = arguments[i].Values;
                        if (vals != null)
                        {
                            for (int j = 0; j < vals.Length; j++)
                            {
                                var d = vals[j];
                                if (d.HasValue)
                                {
                                    if (min > d.Value)
                                        min = d.Value;
                                    if (max < d.Value)
                                        max = d.Value;
                                }
                            }
                        }
                    }

                    if (!autoScale)
                    {
                        MinScale = min;
                        autoScale = true;
                    }

                    if (!autoScaleMax)
                    {
                        MaxScale = max;
                        autoScaleMax = true;
                    }
                }
            }

            // Positions 0, 1 and 2 become the positive band colours and positions 3, 4 and 5 the
            // negative band colours, whatever the local variable names suggest.
            int[] colours = new int[] { nColLine, nColPeriod, nColClose };
            int[] negativeColours = new int[] { nColLow, nColHigh, nColOpen };

            // Position 10 is passed as the missingValueHandling argument, and only a flip value of
            // exactly 1 turns flipping on.
            AddSparkHorizon(parameters, arguments, colours, negativeColours, nLongestBarLength, autoScale, MinScale, autoScaleMax, MaxScale, lineThickness, flip == 1);
        }

        /// <summary>
        /// Adds the micro box.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="arguments">The arguments.</param>
        public void AddMicroBox(IList<string> parameters, MicroBoxArguments arguments)
        {
            // Position 0 is the bar length, 1 to 8 are colours for median, mean, extremes,
            // outliers and the quartile boundaries and fills, 9 holds percentiles, 10 and 11
            // bounds, 12 to 16 axis settings.
            int nLongestBarLength, nColMed, nColMean, nColExtreme, nColOutlier;
            int nColLowerQuartileBoundary, nColLowerQuartile, nColUpperQuartileBoundary, nColUpperQuartile;

            MicroChartBase.TryGetArgumentInt(this, parameters, 0, 10, out nLongestBarLength);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 1, -1, out nColMed);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 2, -1, out nColMean);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 3, -1, out nColExtreme);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 4, -1, out nColOutlier);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 5, -1, out nColLowerQuartileBoundary);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 6, -1, out nColLowerQuartile);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 7, -1, out nColUpperQuartileBoundary);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 8, -1, out nColUpperQuartile);

            MicroChartBase.TryGetQualititiveRanges(this, parameters, 9, new double[] { 0, 25, 50, 75, 100 }, out double[] percentiles);

            bool blnMinExists = MicroChartBase.TryGetArgumentDouble(this, parameters, 10, -1, out double minValue);
            bool blnMaxExists = MicroChartBase.TryGetArgumentDouble(this, parameters, 11, -1, out double maxValue);
            if (!blnMinExists)
            {
                // A null entry counts as MaxValue for the minimum and MinValue for the maximum, so
                // gaps never set a bound. Values {3, null, 5} and {1} give min 1 and max 5. An
                // empty arguments collection or an empty Values array makes LINQ Min or Max throw
                // InvalidOperationException.
                minValue = arguments.Min(vals => vals.Values.Min(val => val.HasValue ? val.Value : double.MaxValue));
            }

            if (!blnMaxExists)
            {
                maxValue = arguments.Max(vals => vals.Values.Max(val => val.HasValue ? val.Value : double.MinValue));
            }

            MicroChartBase.TryGetArgumentInt(this, parameters, 12, 0, out int nShowAxis);
            // This flag is true when a rounding unit was parsed. It is passed inverted as
            // autoUnits, while the auto-round argument is true only for axis types other than 1
            // and 2.
            bool blnAutoRoundMinMax = MicroChartBase.TryGetArgumentDouble(this, parameters, 13, 1, out double roundTo);
            MicroChartBase.TryGetArgumentInt(this, parameters, 14, 0, out int nNumberTickmarks);
            MicroChartBase.TryGetArgumentString(this, parameters, 15, "", out string numberFormatTickmarkLabel);
            MicroChartBase.TryGetArgumentString(this, parameters, 16, "", out string label);
            // The axis is drawn before the chart so that any rounding it applies to minValue and
            // maxValue by ref reaches AddMicroBoxChart.
            if (nShowAxis != 0)
            {
                AddMicroAxisChart(arguments.AxisCells, ref minValue, ref maxValue, roundTo, nLongestBarLength, nShowAxis, (nShowAxis != 1 && nShowAxis != 2), !blnAutoRoundMinMax, nNumberTickmarks, numberFormatTickmarkLabel, label);
            }

            // The percentiles go in as one row. The whisker and dot types are fixed to Median and
            // Mean, the second value sets are empty (null with colour -1), and both marker types
            // are Dot.
            AddMicroBoxChart(parameters, arguments, nLongestBarLength, nColMed, nColMean, nColExtreme, nColOutlier, nColLowerQuartileBoundary, nColLowerQuartile, nColUpperQuartileBoundary, nColUpperQuartile, new[] { percentiles },
                minValue, maxValue, InCellBoxValType.Median, InCellBoxValType.Mean, null, -1, null, -1, InCellBoxMarkerType.Dot, InCellBoxMarkerType.Dot);
        }

        /// <summary>
        /// Adds the spark dot plot.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="arguments">The arguments.</param>
        public void AddSparkDotPlot(IList<string> parameters, MicroDotArguments arguments)
        {
            int    nLongestBarLength;
            int    nColMed, nColMean;
            int    nColRange, nColDots, nColSummary, nColSummaryAbove, nColSummaryBelow;
            int    nColFirstStack;

            // Positions 0 to 3 set bar length, plot type, stack type and stack value type. Colours
            // come from 5 to 12, bounds from 13 and 14, axis settings from 17 to 20.
            MicroChartBase.TryGetArgumentInt(this, parameters, 0, 10, out nLongestBarLength);
            MicroChartBase.TryGetArgumentInt(this, parameters, 1, 0, out int plotType);
            MicroChartBase.TryGetArgumentInt(this, parameters, 2, 0, out int stackedType);
            MicroChartBase.TryGetArgumentInt(this, parameters, 3, 0, out int stackValueType);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 5, -1, out nColRange);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 6, -1, out nColDots);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 7, -1, out nColSummary);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 8, -1, out nColSummaryAbove);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 9, -1, out nColSummaryBelow);

            MicroChartBase.TryGetArgumentColorInt(this, parameters, 10, -1, out nColMed);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 11, -1, out nColMean);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 12, -1, out nColFirstStack);

            // No stack values are read from the parameters; null is passed through to the chart.
            System.Nullable<double>[][] stackValues = null;

            bool blnMinExists = MicroChartBase.TryGetArgumentDouble(this, parameters, 13, -1, out double minValue);
            bool blnMaxExists = MicroChartBase.TryGetArgumentDouble(this, parameters, 14, -1, out double maxValue);
            if (!blnMinExists)
            {
                // Missing bounds are computed as in AddMicroBox: nulls are ignored by mapping them
                // to the opposite extreme.
                minValue = arguments.Min(vals => vals.Values.Min(val => val.HasValue ? val.Value : double.MaxValue));
            }

            if (!blnMaxExists)
            {
                maxValue = arguments.Max(vals => vals.Values.Max(val => val.HasValue ? val.Value : double.MinValue));
            }

            MicroChartBase.TryGetArgumentInt(this, parameters, 17, 0, out int nShowAxis);
            bool blnAutoRoundMinMax = MicroChartBase.TryGetArgumentDouble(this, parameters, 18, 1, out double roundTo);
            MicroChartBase.TryGetArgumentInt(this, parameters, 18, 0, out int nNumberTickmarks);
            MicroChartBase.TryGetArgumentString(this, parameters, 19, "0.0", out string numberFormatTickmarkLabel);
            MicroChartBase.TryGetArgumentString(this, parameters, 20, "", out string label);
            if (nShowAxis != 0)
            {
                AddMicroAxisChart(arguments.AxisCells, ref minValue, ref maxValue, roundTo, nLongestBarLength, nShowAxis, (nShowAxis != 1 && nShowAxis != 2), !blnAutoRoundMinMax, nNumberTickmarks, numberFormatTickmarkLabel, label);
            }

            // The vertical range is passed as 0 to 0.
            var ymin = 0.0; var ymax = 0.0;

            AddSparkDotPlot(parameters, arguments, nLongestBarLength, plotType, stackedType, stackValueType, stackValues, nColRange, nColDots, nColSummary, nColSummaryAbove, nColSummaryBelow,
                             nColMed, nColMean, nColFirstStack, minValue, maxValue, ymin, ymax);
        }

        /// <summary>
        /// Adds the micro columns.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="arguments">The arguments.</param>
        public void AddMicroColumns(IList<string> parameters, MicroColumnArguments arguments)
        {
            // Positions: 0 to 3 bar and period colours, 4 period length, 5 to 8 open, close, low
            // and high colours, 9 and 10 reference line, 11 and 12 bounds, 13 format, 14
            // missing-value option, 15 column width.
            int nColBar, nColBarNeg, nColPeriod, nColPeriodNeg;
            int nPeriodLength, nColHigh, nColLow, nColClose, nColOpen;
            double[] RefValue = null;

            MicroChartBase.TryGetArgumentColorInt(this, parameters, 0, -1, out nColBar);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 1, -1, out nColBarNeg);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 2, -1, out nColPeriod);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 3, -1, out nColPeriodNeg);
            MicroChartBase.TryGetArgumentInt(this, parameters, 4, -1, out nPeriodLength);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 5, -1, out nColOpen);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 6, -1, out nColClose);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 7, -1, out nColLow);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 8, -1, out nColHigh);
            MicroChartBase.TryGetArgumentInt(this, parameters, 15, -1, out int columnWidth);

            bool useAverageForReference = false;
            // The reference colour at 9 gates the reference at 10, which is either
            // "@AVG"/"AVERAGE" in any case or a number wrapped as a one-element array.
            bool refLine = MicroChartBase.TryGetArgumentColorInt(this, parameters, 9, -1, out int refLineIndex);
            if (refLine)
            {
                if (MicroChartBase.TryGetArgumentString(this, parameters, 10, "", out string refLineString))
                {
                    if (refLineString.ToUpper() == "@AVG" || refLineString.ToUpper() == "AVERAGE")
                    {
                        useAverageForReference = true;
                    }
                    else
                    {
                        if (MicroChartBase.TryGetArgumentDouble(this, parameters, 10, 0, out double refLineValue))
                        {
                            RefValue = new[] { refLineValue };
                        }
                    }
                }
            }

            bool autoScaleMin;
            bool autoScaleMax;

            autoScaleMin = MicroChartBase.TryGetArgumentDouble(this, parameters, 11, -1, out double MinScale);
            autoScaleMax = MicroChartBase.TryGetArgumentDouble(this, parameters, 12, -1, out double MaxScale);

            MicroChartBase.TryGetArgumentString(this, parameters, 13, "", out string formatString);
            MicroChartBase.TryGetArgumentInt(this, parameters, 14, 0, out int nMissingValue);
            // With option 1, bounds not given explicitly are filled from the non-null values, the
            // same rule as AddMicroLines.
            if (nMissingValue == 1)
            {
                if (!autoScaleMin || !autoScaleMax)
                {
                    double min = double.MaxValue;
                    double max = double.MinValue;

                    for (int i = 0; i < arguments.Count; i++)
                    {
                        var vals = arguments[i].Values;
                        if (vals != null)
                        {
                            for (int j = 0; j < vals.Length; j++)
                            {
                                var d = vals[j];
                                if (d.HasValue)
                                {
                                    if (min > d.Value)
                                        min = d.Value;
                                    if (max < d.Value)
                                        max = d.Value;
                                }
                            }
                        }
                    }

                    if (!autoScaleMin)
                    {
                        MinScale = min;
                        autoScaleMin = true;
                    }
                    if (!autoScaleMax)
                    {
                        MaxScale = max;
                        autoScaleMax = true;
                    }
                }
            }

            // The reference colour goes in as ColourRefValue, and the two bound flags become
            // UseMin and UseMax.
            AddMicroColumn(parameters, arguments, nColBar, nColBarNeg, nColPeriod, nColPeriodNeg, nPeriodLength, nColOpen, nColClose,
                nColLow, nColHigh, refLineIndex, useAverageForReference, RefValue, autoScaleMin, MinScale, autoScaleMax, MaxScale, columnWidth);
        }

        /// <summary>
        /// Adds the micro win lose.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="arguments">The arguments.</param>
        public void AddMicroWinLose(IList<string> parameters, MicroWinLoseArguments arguments)
        {
            int nColWin;
            int nColLose;
            int nColDraw;

            // Positions 0, 1 and 2 are the win, lose and draw colours, each with a default of -1.
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 0, -1, out nColWin);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 1, -1, out nColLose);
            MicroChartBase.TryGetArgumentColorInt(this, parameters, 2, -1, out nColDraw);
            AddMicroWinLoseChart(parameters, arguments, nColWin, nColLose, nColDraw);
        }

        /// <summary>
        /// Updates the range parameters.
        /// </summary>
        /// <param name="FormulaParameters">The formula parameters.</param>
        /// <param name="nParametersToCheck">The n parameters to check.</param>
        private void UpdateRangeParameters(IList<string> FormulaParameters, int[] nParametersToCheck)
        {
            // Rewrites the caller's list in place: each listed position that exists and starts
            // with "=" is evaluated as a range and replaced by the text of its value. "=B2" with
            // B2 holding 5 becomes "5". A range that does not resolve, or has a null value,
            // becomes "". Positions past the end are skipped.
            foreach (var p in nParametersToCheck)
            {
                if (FormulaParameters.Count > p)
                {
                    string arg = FormulaParameters[p];
                    if (arg.StartsWith("="))
                    {
                        Range r = EvaluateRange(arg);
                        string val = "";
                        if (r != null)
                        {
                            if (r.Value != null)
                                val = r.Value.ToString();
                        }
                        FormulaParameters[p] = val;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the lolli plot.
        /// </summary>
        /// <param name="FormulaParameters">The formula parameters.</param>
        /// <param name="Arguments">The arguments.</param>
        /// <param name="min">The minimum.</param>
        /// <param name="max">The maximum.</param>
        public void AddLolliPlot(List<string> FormulaParameters, MicroLolliplotArguments Arguments, double min, double max)
        {
            // The min and max arguments are starting bounds: positions 5 and 6 replace them when
            // they parse, and a zero span is widened afterwards.
            double refval;
            int colBar, colPop, colNegBar, colNegPop;
            double thickness;
            int nColourRef;
            int buttonType;
            int dataLabelAlignment;
            int datalabelcolor;
            string formatstring;
            int showaxis;
            int axisUnit;
            int tickMarks;
            string oNumberFormatTickmarkLabel;
            string label;
            string oFontName;
            float fontsize;
            int containLabels;

            MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 0, 10, out thickness);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 1, 1, out colBar);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 2, 1, out colPop);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 3, 3, out colNegBar);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 4, 3, out colNegPop);

            if (MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 5, double.NaN, out double oMinValue))
                if (oMinValue != double.NaN)
                    min = oMinValue;
            if (MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 6, double.NaN, out double oMaxValue))
                if (oMaxValue != double.NaN)
                    max = oMaxValue;
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 7, 0, out showaxis);
            bool blnAxisAutoScale = MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 8, 0, out axisUnit);
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 9, 0, out tickMarks);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 10, "0.0", out formatstring);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 11, "", out label);
            MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 12, double.NaN, out refval);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 13, -1, out nColourRef);
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 14, -1, out buttonType);
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 15, 0, out dataLabelAlignment);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 16, 1, out datalabelcolor);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 17, "0.00", out oNumberFormatTickmarkLabel);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 18, "Arial", out oFontName);
            MicroChartBase.TryGetArgumentFloat(this, FormulaParameters, 19, 10, out fontsize);
            // containLabels is forced to 0 when position 20 does not parse, and is later cast to
            // the inline axis type.
            if (!MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 20, 0, out containLabels))
                containLabels = 0;

            // An equal minimum and maximum would leave no span to draw, so the scale resets to 0
            // to 1; min = max = 4 becomes 0 and 1.
            if (min == max)
            {
                min = 0;
                max = 1;
            }

            if (showaxis != 0)
            {
                // The thickness doubles as the axis length, auto-rounding is always requested, and
                // autoUnits is true when position 8 supplied no unit.
                AddMicroAxisChart(Arguments.AxisCells, ref min, ref max, axisUnit, (long)thickness, showaxis, true, !blnAxisAutoScale, tickMarks, formatstring, label);
            }

            if (!double.IsNaN(refval))
            {
                // A reference value from position 12 overwrites the RefValue of every argument;
                // when it is absent (NaN), existing reference values stay.
                Arguments.ForEach(arg => arg.RefValue = refval);
            }

            // Square pops are chosen when position 14 holds -1, its default. The alignment and
            // inline axis integers are cast to their enums unchecked.
            AddLolliPlot(FormulaParameters, Arguments, colBar, colPop, colNegBar, colNegPop, (float)thickness, min, max, nColourRef, buttonType == -1, (InCellBarLabelType)dataLabelAlignment, datalabelcolor, oNumberFormatTickmarkLabel, oFontName, fontsize, (InCellInLineAxisType)containLabels);
        }

        /// <summary>
        /// Adds the micro bar.
        /// </summary>
        /// <param name="FormulaParameters">The formula parameters.</param>
        /// <param name="Arguments">The arguments.</param>

        public void AddMicroBar(IList<string> FormulaParameters, MicroBarArguments Arguments)
        {
            // Positions 17, 18 and 19 may hold "=range" formulas; they are resolved to literal
            // text first, so the numeric reads below see values.
            UpdateRangeParameters(FormulaParameters, new int[] { 17, 18, 19 });

            bool blnAlignedToZero;
            int containLabels;
            // Position 0 equal to 1 means bars are aligned to zero. That flag is passed as
            // IsStacked, and the flag from position 15 becomes ShowZeroBars.
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 0, -1, out containLabels);
            blnAlignedToZero = containLabels == 1;

            long nLongestBarLength;
            int nColBar, nColBarNeg, nColPeriod, nColPeriodNeg;
            int nColHigh, nColLow, nColClose, nColOpen, nDataLabelAlign, nColDataLabel;

            MicroChartBase.TryGetArgumentLong(this, FormulaParameters, 1, 10, out nLongestBarLength);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 2, 17, out nColBar);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 3, 18, out nColBarNeg);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 4, 19, out nColPeriod);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 5, 20, out nColPeriodNeg);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 6, 21, out nColOpen);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 7, 22, out nColClose);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 8, 23, out nColLow);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 9, 24, out nColHigh);
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 10, 1, out nDataLabelAlign);

            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 11, 1, out nColDataLabel);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 12, "0.00", out string formatString);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 13, "Arial", out string oFontName);
            MicroChartBase.TryGetArgumentFloat(this, FormulaParameters, 14, 10, out float fontsize);
            int blnSourceAutoRanging;
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 15, -1, out blnSourceAutoRanging);
            bool blnSourceExtendMaximum = blnSourceAutoRanging == 1;

            bool axisMinExists, axisMaxExists, unitOutputExists;
            int showAxis;
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 16, 0, out showAxis);

            double axisMin;
            // Minimum, Maximum and Unit already set on Arguments take precedence over positions
            // 17, 18 and 19 and count as explicit.
            if (Arguments.Minimum == null)
                axisMinExists = MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 17, 0, out axisMin);
            else
            {
                axisMinExists = true;
                axisMin = Arguments.Minimum.Value;
            }

            double axisMax;
            if (Arguments.Maximum == null)
                axisMaxExists = MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 18, 0, out axisMax);
            else
            {
                axisMaxExists = true;
                axisMax = Arguments.Maximum.Value;
            }

            double unitOutput;
            if (Arguments.Unit == null)
                unitOutputExists = MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 19, 0, out unitOutput);
            else
            {
                unitOutputExists = true;
                unitOutput = Arguments.Unit.Value;
            }
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 20, 0, out int unitDecimals);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 21, "0.0", out string tickmarkFormatString);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 22, "", out string label);

            var barMax = 0.0;
            var barMin = 0.0;

            // For each argument, positive and negative values are summed separately, and the
            // largest running positive sum and the smallest running negative sum are kept across
            // all arguments. Values {3, -2, 4} give positive sums 3 then 7 and a negative sum of
            // -2, so barMax 7 and barMin -2. Both start at 0, so 0 always lies inside the range.
            if (axisMinExists == false || axisMaxExists == false)
            {
                for (int i = 0; i < Arguments.Count; ++i)
                {
                    var temp_Max = 0.0;
                    var temp_Min = 0.0;

                    if (Arguments[i].Values != null) {
                        for (int j = 0; j < Arguments[i].Values.Length; ++j)
                        {
                            if (Arguments[i].Values[j].HasValue)
                            {
                                if (Arguments[i].Values[j].Value > 0.0)
                                    temp_Max += Arguments[i].Values[j].Value;
                                else
                                    temp_Min += Arguments[i].Values[j].Value;

                                if (temp_Max > barMax)
                                    barMax = temp_Max;

                                if (temp_Min < barMin)
                                    barMin = temp_Min;
                            }
                        }
                    }
                }

                //Override the automatics, to use what has been calculated
                if (axisMinExists == false)
                    axisMin = barMin;

                if (axisMaxExists == false)
                    axisMax = barMax;
            }

            // When both bounds coincide, for example all values zero and no explicit bounds, the
            // scale becomes 0 to 1.
            if (axisMin == axisMax)
            {
                axisMin = 0.0;
                axisMax = 1.0;
            }            

            if (showAxis != 0)
            {
                // The tick-mark count slot receives the decimal count from position 20, and
                // autoUnits is set when no unit was given. Auto-rounding applies for axis types
                // other than 1 and 2.
                AddMicroAxisChart(Arguments.AxisCells, ref axisMin, ref axisMax, unitOutput, nLongestBarLength, showAxis, (showAxis != 1 && showAxis != 2), !unitOutputExists, unitDecimals, tickmarkFormatString, label);
            }

            // The inline axis type is fixed to None for bars.
            AddMicroBarChart(FormulaParameters, Arguments, nLongestBarLength, nColBar, nColBarNeg, nColPeriod, nColPeriodNeg, nColOpen, nColClose,
                nColLow, nColHigh, nDataLabelAlign, nColDataLabel, formatString, oFontName, fontsize, blnAlignedToZero, blnSourceExtendMaximum, axisMin, axisMax, InCellInLineAxisType.None);
        }

        /// <summary>
        /// Adds the micro bullet.
        /// </summary>
        /// <param name="FormulaParameters">The formula parameters.</param>
        /// <param name="Arguments">The arguments.</param>

        public void AddMicroBullet(IList<string> FormulaParameters, MicroBulletArguments Arguments)
        {
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 0, -1, out int nColPerformance);
            // The qualitative band boundaries default to null, and that null is passed on to the
            // chart unchanged.
            MicroChartBase.TryGetQualititiveRanges(this, FormulaParameters, 1, null, out double[] targetBandPercent);

            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 2, 16, out int nColOne);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 3, 48, out int nColTwo);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 4, 15, out int nColThree);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 5, 20, out int nColFour);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 6, 21, out int nColFive);
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 7, 0, out int nAlignment);
            MicroChartBase.TryGetArgumentFloat(this, FormulaParameters, 8, 10, out float fWidth);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 9, -1, out int nColRef);

            double dReferenceValue;
            // Positions 10, 12 and 14 are read as plain numbers first and, failing that, in
            // percentage form.
            if (!MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 10, 0, out dReferenceValue))
            {
                MicroChartBase.TryGetArgumentDoublePercentage(this, FormulaParameters, 10, 0, out dReferenceValue);
            }

            double dProjectionValue;
            if (!MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 12, 0, out dProjectionValue))
            {
                MicroChartBase.TryGetArgumentDoublePercentage(this, FormulaParameters, 12, 0, out dProjectionValue);
            }

            double dReference2Value;
            if (!MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 14, 0, out dReference2Value))
            {
                MicroChartBase.TryGetArgumentDoublePercentage(this, FormulaParameters, 14, 0, out dReference2Value);
            }

            // The rank order is one value per argument, defaulting to 1.
            MicroChartBase.TryGetArgumentDoubleArray(this, FormulaParameters, 15, 1, Arguments.Count, out double[] dRankOrder);

            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 11, -1, out int nColProjection);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 13, -1, out int nColRef2);

            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 16, 0, out int nShowAxis);

            bool blnMaxExists;
            double dMax;

            // Arguments.Unit overrides position 17. The result is passed to the axis as its unit,
            // not as a maximum.
            if (Arguments.Unit != null)
            {
                blnMaxExists = true;
                dMax = Arguments.Unit.Value;
            }
            else
            {
                blnMaxExists = MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 17, 0, out dMax);
            }
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 18, 0, out int nNumberTickmarks);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 19, "0%", out string numberFormatTickmarkLabel);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 20, "", out string label);
            if (nShowAxis != 0)
            {
                // The axis range starts with max at 0, so it never falls below zero, and min at
                // MaxValue. Band boundaries {0.5, 0.8} and argument ranges {1.2} give min 0.5 and
                // max 1.2. Arguments.Maximum then overrides max.
                double min = System.Double.MaxValue;
                double max = 0;

                if (targetBandPercent != null)
                {
                    for (int i = 0; i < targetBandPercent.Length; ++i)
                    {
                        var val = targetBandPercent[i];
                        if (val > max)
                            max = val;
                        if (val < min)
                            min = val;
                    }
                }

                for (int i = 0; i < Arguments.Count; ++i)
                {
                    var ar = Arguments[i].Ranges;

                    if (ar != null)
                    {
                        for (int j = 0; j < ar.Length; ++j)
                        {
                            if (ar[j].HasValue && ar[j].HasValue)
                            {
                                var val = ar[j].Value;
                                if (val > max)
                                    max = val;
                                if (val < min)
                                    min = val;
                            }
                        }
                    }
                }

                if (Arguments.Maximum != null)
                    max = Arguments.Maximum.Value;

                // Auto-rounding is off here, and the min and max locals are not used afterwards,
                // so changes the axis makes to them do not reach the bullet graph.
                AddMicroAxisChart(Arguments.AxisCells, ref min, ref max, dMax, (long)fWidth, nShowAxis, false, !blnMaxExists, nNumberTickmarks, numberFormatTickmarkLabel, label);
            }

            // The alignment from position 7 is passed as the bullet graph type.
            AddBulletGraphChart(FormulaParameters, Arguments, nColPerformance, nColOne, nColTwo, nColThree, nColFour, nColFive,
                    nAlignment, fWidth, nColRef, dReferenceValue, nColProjection, dProjectionValue, nColRef2, dReference2Value, dRankOrder, targetBandPercent);
        }

        /// <summary>
        /// Adds the heat map.
        /// </summary>
        /// <param name="FormulaParameters">The formula parameters.</param>
        /// <param name="Arguments">The arguments.</param>
        public void AddHeatMap(IList<string> FormulaParameters, MicroHeatmapArguments Arguments)
        {
            // Each heat-map setting is assigned only when its parameter parses, so values already
            // on Arguments survive when a parameter is absent.
            if (MicroChartBase.TryGetArgumentString(this, FormulaParameters, 0, "", out string inputSecondColumn))
                Arguments.Icon = inputSecondColumn;

            if (MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 1, 16, out int StartColour))
                Arguments.StartColour = StartColour;

            if (MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 2, 48, out int EndColour))
                Arguments.EndColour = EndColour;

            if (MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 3, 20, out int StepCount))
                Arguments.StepCount = StepCount;

            if (MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 4, -1, out int midColour))
                Arguments.MidColour = midColour;

            // The label is read from position 7; positions 5 and 6 are not read here.
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 7, "", out string label);
            AddHeatMapChart(FormulaParameters, Arguments, label);
        }

        /// <summary>
        /// Adds the micro icon chart.
        /// </summary>
        /// <param name="FormulaParameters">The formula parameters.</param>
        /// <param name="Arguments">The arguments.</param>
        public void AddMicroIcon(IList<string> FormulaParameters, MicroIconArguments Arguments)
        {
            // Positions: 0 icon set, 1 operators, 2 range count, 3 to 6 borders, 7 to 11 colours,
            // 12 order, 13 label, 15 colour operators, 16 colour count, 17 to 20 colour borders,
            // 21 colour order. All are passed through without further calculation.
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 0, "", out string iconSet);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 1, "", out string operatorSet);
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 2, 5, out int rangeCount);
            MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 3, 0, out double Border1);
            MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 4, 0, out double Border2);
            MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 5, 0, out double Border3);
            MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 6, 0, out double Border4);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 7, 1, out int Colour1);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 8, 1, out int Colour2);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 9, 1, out int Colour3);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 10, 1, out int Colour4);
            MicroChartBase.TryGetArgumentColorInt(this, FormulaParameters, 11, 1, out int Colour5);
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 12, 1, out int RangeOrder);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 13, "", out string label);
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 16, 0, out int colourCount);
            MicroChartBase.TryGetArgumentString(this, FormulaParameters, 15, "", out string colourOperatorSet);
            MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 17, 0, out double colourBorder1);
            MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 18, 0, out double colourBorder2);
            MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 19, 0, out double colourBorder3);
            MicroChartBase.TryGetArgumentDouble(this, FormulaParameters, 20, 0, out double colourBorder4);
            MicroChartBase.TryGetArgumentInt(this, FormulaParameters, 21, 1, out int colourOrder);

            AddMicroIconChart(FormulaParameters, Arguments, iconSet, operatorSet, rangeCount, Border1, Border2, Border3, Border4, Colour1, Colour2, Colour3, Colour4, Colour5, RangeOrder, label, colourCount, colourOperatorSet, colourBorder1, colourBorder2, colourBorder3, colourBorder4, colourOrder);
        }

        #endregion

        /// <summary>
        /// Removes the sheet user controls.
        /// </summary>
        /// <param name="justHide">if set to <c>true</c> [just hide].</param>
        /// <param name="alwaysDelete">if set to <c>true</c> [always delete].</param>
        public virtual void RemoveSheetUserControls(bool justHide, bool alwaysDelete)
        {
        }
        /// <summary>
        /// Copies this sheet to the ws specified
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="newName">omit for a normal copy (in which case the new sheet will have the same name</param>
        /// <param name="copyTalmeVioObjects">omit if you want a simple copy of an Excel sheet without any embedded objects (i.e. a template)</param>
        public Worksheet CopyBefore(Worksheet ws, string newName = null, bool copyTalmeVioObjects = true)
        {
            // Both copy entry points share Copy and differ only in whether the new sheet goes
            // before or after ws.
            return Copy(ws, newName, copyTalmeVioObjects, false);
        }

        /// <summary>
        /// Copies this sheet to the ws specified
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="newName">omit for a normal copy (in which case the new sheet will have the same name</param>
        /// <param name="copyTalmeVioObjects">omit if you want a simple copy of an Excel sheet without any embedded objects (i.e. a template)</param>
        public Worksheet CopyAfter(Worksheet ws, string newName = null, bool copyTalmeVioObjects = true)
        {
            return Copy(ws, newName, copyTalmeVioObjects, true);
        }

        protected abstract void CopyWorksheetBefore(Worksheet ws, string newName, bool copyTalmeVioObjects);
        protected abstract void CopyWorksheetAfter(Worksheet ws, string newName, bool copyTalmeVioObjects);
        public abstract void Delete();

        public abstract IEnumerable<T> GetOleObjects<T>() where T : class;
        public abstract T GetOleObject<T>(Predicate<T> predicate) where T : class;

        private Worksheet Copy(Worksheet ws, string newName, bool copyTalmeVioObjects, bool after)
        {
            // Without a new name the copy takes this sheet's Name.
            newName = newName ?? Name;

            // The concrete sheet makes the underlying copy first; the model sheet is then created
            // by name, so the name given here must be the one the copy actually received.
            if (after)
                CopyWorksheetAfter(ws, newName, copyTalmeVioObjects);
            else
                CopyWorksheetBefore(ws, newName, copyTalmeVioObjects);

            Worksheet newWs = ws.Workbook.Worksheets.CreateOrWrapWorksheet(newName);

            // The wrapper is placed next to ws in its workbook's list: with ws at index 2, an
            // after-copy goes to 3 and a before-copy to 2.
            int nIndex = ws.Workbook.Worksheets.IndexOf(ws) + (after ? 1 : 0);
            ws.Workbook.Worksheets.Insert(nIndex, newWs);

            if (copyTalmeVioObjects)
            {
                using (new UnknownElementReader(this.Workbook.ReadCustomXml))
                {
                    // The whole object XML of this sheet is read into the new sheet inside an
                    // UnknownElementReader scope built from this workbook's ReadCustomXml. Name is
                    // assigned after that read, so the copy ends up with newName.
                    newWs.Xml = Xml;
                    newWs.Name = newName;

                    // Update object locations using their positions
                    foreach (var obj in newWs.EmbeddedObjects)
                    {
                        // Objects read from XML keep their Position; their Location is rebuilt
                        // from the new sheet's Cells so it points at the copy rather than at the
                        // source sheet.
                        obj.Location = newWs.Cells[obj.Position];
                    }
                }
            }

            return newWs;
        }

        #region Object methods
        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>
        /// The result of the operator.
        /// </returns>
        public static bool operator ==(Worksheet left, Worksheet right)
        {
            // Object.Equals is used so that the null checks do not call this operator again. Two
            // sheets are equal when they share a Workbook and have the same Name under
            // case-sensitive comparison, so two separate wrappers of one sheet compare equal.
            if (Object.Equals(left, null) && Object.Equals(right, null))
                return true;
            if (Object.Equals(left, null) || Object.Equals(right, null))
                return false;
            if (left.Workbook != right.Workbook)
                return false;
            return left.Name == right.Name;
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>
        /// The result of the operator.
        /// </returns>
        public static bool operator !=(Worksheet left, Worksheet right)
        {
            return !(left == right);
        }
        /// <summary>
        /// Determines whether the specified <see cref="System.Object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Equals also requires the exact same runtime type, so two sheets of different
            // concrete types with the same workbook and name are unequal here although == says
            // they are equal.
            if (obj == null || GetType() != obj.GetType()) return false;
            return this == (Worksheet)obj;
        }
        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // Consistent with ==, since it combines only Workbook and Name. It throws when either
            // is null, and it changes when the sheet is renamed, so a sheet used as a dictionary
            // key must not be renamed while stored.
            return Workbook.GetHashCode() ^ Name.GetHashCode();
        }
        #endregion
        #region IO methods

        #region ReadXml Methods
        /// <summary>
        /// Read the XML into this object.
        /// </summary>
        /// <param name="reader"></param>
        public override void ReadXml(XmlReader reader)
        {
            // The reader must be positioned on the "sheet" element itself.
            if (reader.LocalName != "sheet")
                throw new Exception("Unexpected Node");

            // IsEmptyElement is captured before moving through the attributes, because on an
            // attribute node it no longer describes the element.
            bool bEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                // protectDownload is applied here. Every attribute, including this one and name,
                // is also offered to ReadCustomAttribute; the name attribute is not applied in
                // this method.
                if (reader.Name == "protectDownload")
                    ProtectDownload = IsTrue(reader.Value);
                ReadCustomAttribute(reader);
            }

            if (bEmpty)
            {
                reader.Read(); // end
                return;
            }

            // From the last attribute, Read moves to the first child node.
            reader.Read(); // start

            // The loop ends only on the closing "sheet" tag, so every case must move the reader
            // past its element; a handler that left the reader in place would loop forever.
            // Element order is free here, unlike WriteXml's fixed order.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "sheet":
                        reader.Read();
                        return;
                    case "grids": Grids.ReadXml(reader); break;
                    case "tables": Tables.ReadXml(reader); break;
                    case "querygenerators": QueryGenerators.ReadXml(reader); break;
                    case "smallmultiplecharts": SmallMultipleCharts.ReadXml(reader); break;
                    case "businesscharts": BusinessCharts.ReadXml(reader); break;
                    case "dimensionslicerlists": DimensionSlicerLists.ReadXml(reader); break;
                    case "dimensionslicers": DimensionSlicers.ReadXml(reader); break;
                    case "viewports": Viewports.ReadXml(reader); break;
                    // CommentParameters and Dashboard are created fresh when their element
                    // appears; the other collections must already exist and are filled in place.
                    case "commentparametercollection": CommentParameters = new WorkbookCommentParametersCollection(); CommentParameters.ReadXml(reader); break;
                    case "commentframes": CommentFrames.ReadXml(reader); break;
                    case "trackchangesareas": TrackChangesAreas.ReadXml(reader); break;
                    case "maps": Maps.ReadXml(reader); break;
                    case "treemaps": Treemaps.ReadXml(reader); break;
                    case "powerbireports": PowerBIReports.ReadXml(reader); break;
                    case "powerbidashboards": PowerBIDashboards.ReadXml(reader); break;
                    case "powerbitiles": PowerBITiles.ReadXml(reader); break;
                    case "repeaters": Repeaters.ReadXml(reader); break;
                    case "requires": RequiredObjects.ReadXml(reader); break;
                    case "widgetcontainers": WidgetContainers.ReadXml(reader); break;
                    case "annotatedviewports": AnnotatedViewports.ReadXml(reader); break;
                    case "pagers": Pagers.ReadXml(reader); break;
                    case "picturelinks": PictureLinks.ReadXml(reader); break;
                    case "viewportswithtrigger": ViewportsWithTrigger.ReadXml(reader); break;
                    case "freestyleReports": FreestyleReports.ReadXml(reader); break;
                    case "dashboard": Dashboard = new Dashboard(); Dashboard.ReadXml(reader); break;
                    case "pagedviewports": PagedViewports.ReadXml(reader); break;
                    default:
                        // Whitespace, the scale elements written by WriteXml, and any other
                        // unknown nodes end up here.
                        ReadCustomElement(reader);
                        break;
                }
            }
        }
        #endregion

        #region Write Xml Methods
        /// <summary>
        /// The range used to record the sheet's scale
        /// </summary>
        protected Range CellsForScale
        {
            get
            {
                // The range spans rows and columns 0 to 100 inclusive, and its Width and Height
                // are written by WriteXml as the sheet's scale.
                Range lastCell = this.Cells[0, 0, 100, 100];
                return lastCell;
            }
        }

        /// <summary>
        /// Work through the rows and columns and return the first cell that has a size
        /// </summary>
        /// <returns></returns>
        protected Range CellForScale
        {
            get
            {
                Range lastCell;

                // Searches row by row through the first 100 rows and columns for the first cell
                // with both positive width and height; null means none was found.
                for (int n = 0; n < 100; n++)
                {
                    for (int m = 0; m < 100; m++)
                    {
                        lastCell = this.Cells[n, m];
                        if (lastCell.Width > 0 && lastCell.Height > 0)
                        {
                            return lastCell;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Read the custom attribute specified.
        /// </summary>
        /// <param name="reader">The reader.</param>
        protected virtual void ReadCustomAttribute(XmlReader reader)
        {
        }

        /// <summary>
        /// Read the custom element specified.
        /// </summary>
        /// <param name="reader">The reader.</param>
        protected virtual void ReadCustomElement(XmlReader reader)
        {
            // Skipping is what keeps ReadXml's loop moving on unknown elements; an override must
            // also consume the element it is handed.
            reader.Skip();
        }

        /// <summary>
        /// Writes the XML.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("sheet");
            writer.WriteAttributeString("name", this.Name);
            writer.WriteAttributeString("protectDownload", BoolToString(ProtectDownload));
            // Custom attributes must be written before the first child element, because XmlWriter
            // does not accept attributes after element content.
            WriteCustomAttributes(writer);

            Grids.WriteXml(writer);
            Tables.WriteXml(writer);
            QueryGenerators.WriteXml(writer);
            // CommentParameters and Dashboard are optional and written only when set; every other
            // collection is written unconditionally and must be assigned.
            if (CommentParameters != null)
                CommentParameters.WriteXml(writer);
            TrackChangesAreas.WriteXml(writer);
            FreestyleReports.WriteXml(writer);
            SmallMultipleCharts.WriteXml(writer);
            BusinessCharts.WriteXml(writer);
            DimensionSlicers.WriteXml(writer);
            DimensionSlicerLists.WriteXml(writer);
            CommentFrames.WriteXml(writer);
            Viewports.WriteXml(writer);
            PagedViewports.WriteXml(writer);
            Pagers.WriteXml(writer);
            PictureLinks.WriteXml(writer);
            ViewportsWithTrigger.WriteXml(writer);
            Maps.WriteXml(writer);
            Treemaps.WriteXml(writer);
            PowerBIReports.WriteXml(writer);
            PowerBIDashboards.WriteXml(writer);
            PowerBITiles.WriteXml(writer);
            Repeaters.WriteXml(writer);
            RequiredObjects.WriteXml(writer);
            WidgetContainers.WriteXml(writer);
            AnnotatedViewports.WriteXml(writer);
            if (this.Dashboard != null)
                this.Dashboard.WriteXml(writer);

            this.WriteCustomElements(writer);

            // The scale elements come last. ReadXml has no case for them and passes them to
            // ReadCustomElement, which skips them by default.
            Range sizingRange = CellsForScale;
            if (sizingRange != null)
            {
                writer.WriteElementString("newwidthforscale", sizingRange.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteElementString("newheightforscale", sizingRange.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            writer.WriteEndElement();
        }

        protected virtual void WriteCustomAttributes(XmlWriter writer)
        {
        }

        protected virtual void WriteCustomElements(XmlWriter writer)
        {
        }
        #endregion

        #region Helper methods
        public Rectangle ChectRectangleFitsOnSheet(Rectangle rect)
        {
            // Only the size shrinks so that Right and Bottom stay within the sheet; X and Y do not
            // move. X 90, width 20 with MaxColumns 100 gives Right 110, so width 20 - 10 = 10. A
            // rectangle starting past the edge ends up with a negative size, for example X 105,
            // width 5 becomes width -5.
            if (rect.Right > this.MaxColumns)
            {
                rect.Width -= (rect.Right - this.MaxColumns);
            }
            if (rect.Bottom > this.MaxRows)
            {
                rect.Height -= (rect.Bottom - this.MaxRows);
            }
            return rect;
        }
        #endregion
        #endregion

        #region IWorksheet partial implementation
        Extensions.IWorkbook IWorksheet.Workbook
        {
            get { return Workbook; }
        }
        /// <summary>
        /// Through the interface, Slicers exposes only DimensionSlicers, not the slicers held in
        /// slicer lists.
        /// </summary>
        ISlicerCollection IWorksheet.Slicers
        {
            get { return this.DimensionSlicers; }
        }
        #endregion

        #region Dashboard Specific Code
        /// <summary>
        /// A non-null Dashboard is what makes IsDashboard true; ReadXml creates it from a
        /// "dashboard" element, and WriteXml and AllGuidObjects use it only when set.
        /// </summary>
        public Dashboard Dashboard { get; set; }
        public bool IsDashboard { get { return Dashboard != null; } }
        public bool IsRepeater { get; set; }

        /// <summary>
        /// List of track changes areas with this sheet.
        /// </summary>
        public TrackChangesAreaCollection TrackChangesAreas { get; private set; }

        /// <summary>
        /// Records which objects the sheet requires: a manual flag, an all-of-kind flag for grids,
        /// tables, query generators and freestyle reports, and a set of object ids.
        /// </summary>
        public class RequiredObjectInformation : TalmeVio.Xml.Serialization.SerialisableObject
        {
            public RequiredObjectInformation()
            {
                IsManual = false;
                AllGrids = false;
                AllTables = false;
                AllQueryGenerators = false;
                AllFreestyleReports = false;
                Objects = new HashSet<Guid>();
            }

            public bool IsManual { get; set; }
            public bool AllGrids { get; set; }
            public bool AllTables { get; set; }
            public bool AllQueryGenerators { get; set; }
            public bool AllFreestyleReports { get; set; }

            public HashSet<Guid> Objects { get; private set; }

            public override void ReadXml(System.Xml.XmlReader reader)
            {
                if (reader.LocalName != "requires")
                    throw new Exception("Unexpected Node");

                // Objects and three of the flags are reset before reading; IsManual and
                // AllFreestyleReports change only when their attributes are present.
                AllTables = AllQueryGenerators = AllGrids = false;
                Objects.Clear();

                bool bEmpty = reader.IsEmptyElement;
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "ismanual": IsManual = IsTrue(reader.Value); break;
                        case "allgrids": AllGrids = IsTrue(reader.Value); break;
                        case "alltables": AllTables = IsTrue(reader.Value); break;
                        case "allquerygenerators": AllQueryGenerators = IsTrue(reader.Value); break;
                        case "allfreestylereports": AllFreestyleReports = IsTrue(reader.Value); break;
                    }
                }

                if (bEmpty)
                {
                    reader.Read();
                    return;
                }

                reader.Read();
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "requires":
                            reader.Read();
                            return;
                        case "grid":
                        case "table":
                        case "object":
                            // "grid", "table" and "object" children are handled alike. Each id
                            // attribute becomes a Guid in the set, so a repeated id is stored
                            // once, and a malformed id throws FormatException from the Guid
                            // constructor.
                            while (reader.MoveToNextAttribute())
                            {
                                if (reader.Name == "id")
                                    Objects.Add(new Guid(reader.Value));
                            }
                            // Moves past the child element read above; these id elements carry no
                            // content that is read.
                            reader.Read();
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }

            public override void WriteXml(System.Xml.XmlWriter writer)
            {
                writer.WriteStartElement("requires");
                writer.WriteAttributeString("ismanual", SerialisableObject.BoolToString(IsManual));
                writer.WriteAttributeString("allgrids", SerialisableObject.BoolToString(AllGrids));
                writer.WriteAttributeString("alltables", SerialisableObject.BoolToString(AllTables));
                writer.WriteAttributeString("allquerygenerators", SerialisableObject.BoolToString(AllQueryGenerators));
                writer.WriteAttributeString("allfreestylereports", SerialisableObject.BoolToString(AllFreestyleReports));
                // Every id is written as an "object" element, in the HashSet's enumeration order,
                // which is not defined. The "grid" and "table" names are accepted on read but not
                // produced here.
                foreach (Guid id in Objects)
                {
                    writer.WriteStartElement("object");
                    writer.WriteAttributeString("id", id.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }
        public RequiredObjectInformation RequiredObjects { get; private set; }
        #endregion

        #region IDisposable Implementation
        /// <summary>Gets or sets a custom ProtectWorksheet password</summary>

        public string ProtectionPassword { get; set; }

        /// <summary>The visibility options that the worksheet can be set to.</summary>
        public enum Visibility
        {
            Visible,
            Hidden,
            VeryHidden,
            VisibleNonPrint
        }

        public abstract bool IsProtected { get; set; }
        public abstract WorksheetTab Tab { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When disposing, only the items of SmallMultipleCharts are disposed; no other collection
        /// is touched here, and SmallMultipleCharts must be assigned.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var charts in this.SmallMultipleCharts)
                {
                    charts.Dispose();
                }
            }
        }
        #endregion
    }
}
