/*
 * Turns a small multiple chart's retrieved members into a grid of chart areas, with page and
 * section titles and a legend. ChartObjectBuilder holds the shared sizing and object creation. Its
 * two layouts decide how members map to grid cells: one spreads page members across and section
 * members down, the other wraps page members into rows. Each step reads what the one before
 * writes. MoveMembersFromReportToChartPositions shifts the member lists, UpdateGridSize sizes the
 * grid from them, and AutoSize sets the area size from the grid. CreateObjects then places areas
 * and titles and stores them in SmallMultipleChart.ChartAreaInfos.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.View.Charting;
using static TalmeVio.Model.SmallMultipleChart;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder : ChartBuilder
    {
        /// <summary>
        /// The query axis after the given one, or Unused after the last, so that a loop over the
        /// remaining report axes ends.
        /// </summary>
        internal static Axes GetNextAxis(Axes axis)
        {
            // Array.IndexOf gives -1 for an axis missing from QueryAxes, and that case yields
            // Unused just like the last axis, so repeated calls stop there instead of indexing
            // past the array.
            int index = Array.IndexOf(TalmeVio.Data.ReportDefinition.Axis.QueryAxes, axis);
            return index == -1 || index == TalmeVio.Data.ReportDefinition.Axis.QueryAxes.Length - 1
                ? Axes.Unused
                : TalmeVio.Data.ReportDefinition.Axis.QueryAxes[index + 1];
        }

        partial class StandardReportBuilder
        {
            /// <summary>
            /// Puts the hierarchies of a defined chart axis on the report axis, records which
            /// report axis holds the chart position and moves on to the next report axis. An
            /// undefined chart axis takes no report axis.
            /// </summary>
            protected virtual void SetupReportAxis(DataEngine de, SmallMultipleChart.Axis smallmultaxis, int position, ref Axes axis)
            {
                // An undefined chart axis leaves the ref axis unchanged, so the next defined chart
                // axis takes the same report axis.
                if (!SmallMultipleChart.AxisDefined(smallmultaxis))
                    return;

                MoveReportAxis(smallmultaxis, axis);
                // The mapping is recorded before the axis advances, so it holds the report axis
                // this chart axis was actually moved to.
                PositionMapping[position] = axis;
                // Because axis is passed by ref, the caller's next SetupReportAxis call starts
                // from the following free query axis.
                axis = SmallMultipleChartBuilder.GetNextAxis(axis);
            }
        }

        /// <summary>
        /// Lays out the small multiple: the grid of chart areas, their positions, titles and legend.
        /// Subclasses decide how the chart area axes map onto the grid.
        /// </summary>
        internal abstract class ChartObjectBuilder
        {
            protected readonly SmallMultipleChart SmallMultipleChart;
            /// <summary>
            /// Layout settings such as which columns show Y or Y2 labels and how many of each are
            /// counted; the Bump chart type gets its own variant.
            /// </summary>
            protected readonly ChartObjectBuilderParameters _params;

            internal ChartObjectBuilder(SmallMultipleChart smc)
            {
                SmallMultipleChart = smc;
                _params = smc.CustomChartType == SmallMultipleChart.CustomChartTypes.Bump
                    ? new BumpChartObjectBuilderParameters(smc)
                    : new ChartObjectBuilderParameters(smc);
            }

            /// <summary>Which chart axes (categories, series, pages, sections) returned members.</summary>
            internal bool[] HasAxis { get; set; }

            /// <summary>The size of one chart area, set by AutoSize.</summary>
            protected SizeF AreaSize { get; private set; }

            protected bool HasSeries => SmallMultipleChart.AxisDefined(SmallMultipleChart.SeriesAxis);

            /// <summary>
            /// The value axis adds a coordinate only when there are multiple values and an XYZ
            /// hierarchy is named; either missing gives 0.
            /// </summary>
            private int ValueAxisCount => SmallMultipleChart.HasMultipleValues && !string.IsNullOrEmpty(SmallMultipleChart.XYZHierarchy) ? 1 : 0;

            /// <summary>
            /// The category axis is always counted. For example, with series and column axes
            /// defined but no row axis, this gives 3.
            /// </summary>
            private int DefinedAxisCount => 1 + (HasSeries ? 1 : 0)
                + (SmallMultipleChart.AxisDefined(SmallMultipleChart.ChartAreaColumnAxis) ? 1 : 0)
                + (SmallMultipleChart.AxisDefined(SmallMultipleChart.ChartAreaRowAxis) ? 1 : 0);

            /// <summary>
            /// Includes the title height, so the first row of areas starts below the page titles,
            /// which sit at TopPaddingPx.
            /// </summary>
            protected float TopPadding => SmallMultipleChart.TopPaddingPx + GetTitlesTotalHeight();
            protected float YChartAreaPadding => SmallMultipleChart.YChartAreaPaddingPx;

            #region Layout specific

            internal abstract void GetChartAreaCoordinates(int[] coords, out int chartareacol, out int chartarearow);
            internal abstract Paging GetPagingFromAxis(int Axis);
            internal abstract void MoveMembersFromReportToChartPositions();
            internal abstract Size GetChartGridSize();
            protected abstract void CreateObjectInfo(List<TitleInfo> titlepositions, List<ChartAreaInfo> areapositions);

            /// <summary>The number of chart axes the layout needs members on.</summary>
            internal virtual int GetStandardAxisCount() => DefinedAxisCount;

            protected virtual bool HasAllAxes => HasAxesCount(GetStandardAxisCount());

            protected virtual float GetTitlesTotalHeight() => SmallMultipleChart.TitleHeightPx;

            protected virtual void GetPageAndSection(int areanum, out int page, out int section)
            {
                // Fills the grid row by row. With a grid 3 wide, area 7 gives page 1 and section
                // 2. Math.Max keeps a zero width from dividing by zero.
                page = areanum % Math.Max(1, SmallMultipleChart.GridSize.Width);
                section = areanum / Math.Max(1, SmallMultipleChart.GridSize.Width);
            }

            #endregion

            /// <summary>Query axes read: the value axis, if any, then one per defined chart axis.</summary>
            internal int GetAxisCount() => ValueAxisCount + DefinedAxisCount;

            /// <summary>The paging of a report axis.</summary>
            internal Paging GetPagingFromAxis(Axes axis) => SmallMultipleChart.Report.Axes[axis].Paging;

            /// <summary>The report axis that holds a query axis.</summary>
            protected int LogicalAxisFromAxis(int Axis) => (int)TalmeVio.Data.ReportDefinition.Axis.QueryAxes[Axis];

            /// <summary>Coordinates before the chart area ones: the value axis, the category and the series.</summary>
            protected int GetChartAreaOffset() => ValueAxisCount + (HasSeries ? 1 : 0);

            /// <summary>
            /// A null HasAxis counts as missing axes, which makes CreateObjects return false.
            /// </summary>
            protected bool HasAxesCount(int count) => HasAxis != null && HasAxis.Take(count).All(a => a);

            /// <summary>
            /// An empty palette gives 0. Otherwise indexes wrap, so series 7 with 5 colours uses
            /// index 2.
            /// </summary>
            internal int GetSeriesColorIndex(int series) => SmallMultipleChart.Template.SeriesColors.Count == 0 ? 0 : series % SmallMultipleChart.Template.SeriesColors.Count;

            internal void UpdateGridSize(bool keepCustomSize)
            {
                // Size.IsEmpty is true only when both width and height are zero, so a custom grid
                // with any nonzero side is kept.
                if (keepCustomSize && !SmallMultipleChart.GridSize.IsEmpty)
                    return;
                // GetChartGridSize reads the member name lists, so the member move must already
                // have happened.
                SmallMultipleChart.GridSize = GetChartGridSize();
            }

            /// <summary>Shares the chart's size between the areas, after titles, axis labels and padding.</summary>
            internal void AutoSize()
            {
                Size grid = SmallMultipleChart.GridSize;
                // Treats a zero-sized grid as one cell so the divisions below never divide by
                // zero.
                int cols = Math.Max(1, grid.Width), rows = Math.Max(1, grid.Height);
                // Y and Y2 label widths are subtracted once per column that can show them, capped
                // by the column count. For example, Width 600, Y label 40 with one Y axis, no Y2,
                // padding 10 and 3 columns gives 600 - 40 - 20 = 540.
                float width = SmallMultipleChart.Width
                    - SmallMultipleChart.YAxisTextWidthPx * Math.Min(cols, _params.YAxisCount)
                    - SmallMultipleChart.Y2AxisTextWidthPx * Math.Min(cols, _params.Y2AxisCount)
                    - SmallMultipleChart.XChartAreaPaddingPx * (cols - 1);
                float height = SmallMultipleChart.Height - TopPadding - SmallMultipleChart.BottomPaddingPx
                    - SmallMultipleChart.XAxisTextHeightPx - YChartAreaPadding * (rows - 1);
                // In that example each area is 540 / 3 = 180 wide. Negative space clamps to 0
                // rather than producing negative sizes.
                AreaSize = new SizeF(Math.Max(0, width / cols), Math.Max(0, height / rows));
                // AreaSize starts at zero, so until this runs, CreateObjectInfo places every area
                // with no size.
                SmallMultipleChart.ChartAreaSize = AreaSize;
            }

            /// <summary>The x position of the next area to the right.</summary>
            protected float UpdateXPos(float currentX, bool hasY, bool hasY2)
            {
                // Steps past this area's optional Y labels, the area, its optional Y2 labels and
                // the gap. For example, 0 + 40 + 180 + 0 + 10 puts the next area at 190.
                return currentX + (hasY ? SmallMultipleChart.YAxisTextWidthPx : 0) + AreaSize.Width
                    + (hasY2 ? SmallMultipleChart.Y2AxisTextWidthPx : 0) + SmallMultipleChart.XChartAreaPaddingPx;
            }

            /// <summary>
            /// Creates the chart areas, titles and legend from the layout. False when an axis the
            /// layout needs returned no members, so there is nothing to draw.
            /// </summary>
            internal bool CreateObjects(out List<Title> headings, out List<ChartArea> chartAreas, out Legend legend, out List<SeriesDefinition> series)
            {
                // The out values are set before the early return, so callers always get empty
                // lists and a null legend when nothing is drawn.
                headings = new List<Title>();
                chartAreas = new List<ChartArea>();
                series = new List<SeriesDefinition>();
                legend = null;
                if (!HasAllAxes)
                    return false;

                var titleInfos = new List<TitleInfo>();
                var areaInfos = new List<ChartAreaInfo>();
                // The layout fills both lists, using GridSize, AreaSize and the member name lists.
                CreateObjectInfo(titleInfos, areaInfos);

                var chart = SmallMultipleChart.Chart;
                // Existing chart areas are cleared and ChartAreaInfos replaced, so repeated calls
                // rebuild from scratch. Areas sharing a page and section overwrite each other's
                // info.
                chart.ChartAreas.Clear();
                SmallMultipleChart.ChartAreaInfos = new Dictionary<Point, SmallMultipleChart.ChartAreaInfo>();
                foreach (var info in areaInfos)
                {
                    string name = SmallMultipleChart.GetChartAreaName(info.Page, info.Section);
                    chartAreas.Add(chart.ChartAreas.Add(name));
                    SmallMultipleChart.ChartAreaInfos[new Point(info.Page, info.Section)] =
                        new SmallMultipleChart.ChartAreaInfo(info.Page, info.Section, info.Position.X, info.Position.Y, info.HasX, info.HasY, name);
                    // Every chart area gets one series definition per series name, so the total is
                    // areas times series names.
                    series.AddRange(SmallMultipleChart.SeriesNames.Select(s => new SeriesDefinition(s, name)));
                }

                foreach (var ti in titleInfos)
                {
                    // Titles are named by their index in headings: Title0, Title1 and so on.
                    Title title = chart.Titles.Add("Title" + headings.Count);
                    title.Text = ti.Text;
                    title.Position = new RectangleF(ti.Position, ti.Size);
                    // Section titles sit left of their row, so they are right-aligned against it;
                    // page titles sit above, so they are bottom-aligned.
                    title.Alignment = ti.IsSection ? ContentAlignment.MiddleRight : ContentAlignment.BottomCenter;
                    headings.Add(title);
                }

                // A legend is only added when objects are created.
                legend = chart.Legends.Add("Legend");
                return true;
            }

            /// <summary>A page (column) or section (row) title and where it goes.</summary>
            internal class TitleInfo
            {
                internal TitleInfo(string text, PointF position, SizeF size, bool isSection)
                {
                    Text = text;
                    Position = position;
                    Size = size;
                    IsSection = isSection;
                }

                internal string Text { get; }
                internal PointF Position { get; }
                internal SizeF Size { get; }
                internal bool IsSection { get; }
            }

            /// <summary>Where a chart area goes, which axis labels it shows and its page and section.</summary>
            internal class ChartAreaInfo
            {
                internal ChartAreaInfo(PointF position, bool hasX, bool hasY, bool hasY2, int page, int section, Point gridPosition)
                {
                    Position = position;
                    HasX = hasX;
                    HasY = hasY;
                    HasY2 = hasY2;
                    Page = page;
                    Section = section;
                    GridPosition = gridPosition;
                }

                internal PointF Position { get; }
                internal bool HasX { get; }
                internal bool HasY { get; }
                internal bool HasY2 { get; }
                internal int Page { get; }
                internal int Section { get; }
                internal Point GridPosition { get; }
            }

            /// <summary>A series to draw in a chart area.</summary>
            internal class SeriesDefinition
            {
                internal SeriesDefinition(string name, string chartAreaName)
                {
                    Name = name;
                    ChartAreaName = chartAreaName;
                }

                internal string Name { get; }
                internal string ChartAreaName { get; }
            }
        }

        internal abstract partial class HorizontalOrVerticalChartObjectBuilder : ChartObjectBuilder
        {
            protected HorizontalOrVerticalChartObjectBuilder(SmallMultipleChart smc) : base(smc) { }
        }

        /// <summary>
        /// Page members across, section members down, with the page titles above the top row and
        /// the section titles left of each row.
        /// </summary>
        internal class PageAndSectionChartObjectBuilder : ChartObjectBuilder
        {
            internal PageAndSectionChartObjectBuilder(SmallMultipleChart smc) : base(smc) { }

            internal override void GetChartAreaCoordinates(int[] coords, out int chartareacol, out int chartarearow)
            {
                int offset = GetChartAreaOffset();
                // Coordinates before the offset belong to the value axis and series, then comes
                // the category, then column and row. With both a value axis and a series, the
                // column is coords[3] and the row coords[4].
                chartareacol = coords[1 + offset];
                chartarearow = coords[2 + offset];
            }

            internal override Paging GetPagingFromAxis(int Axis) => null;

            internal override void MoveMembersFromReportToChartPositions()
            {
                if (!HasSeries)
                {
                    // Without a series axis the page members arrive as series and the section
                    // members as pages, so each moves up one place.
                    SmallMultipleChart.ChartAreaRowNames = SmallMultipleChart.ChartAreaColumnNames;
                    // The assignment order matters: rows take the old column names before columns
                    // take the series names, and slot 3 copies slot 2 before slot 2 is
                    // overwritten.
                    SmallMultipleChart.ChartAreaColumnNames = SmallMultipleChart.SeriesNames;
                    SmallMultipleChart.SeriesNames = new List<string>();
                    SmallMultipleChart.RetrievedMembers[3] = SmallMultipleChart.RetrievedMembers[2];
                    SmallMultipleChart.RetrievedMembers[2] = SmallMultipleChart.RetrievedMembers[1];
                    SmallMultipleChart.RetrievedMembers[1] = new List<MemberInfoList>();
                }
            }

            internal override Size GetChartGridSize()
            {
                return new Size(SmallMultipleChart.ChartAreaColumnNames.Count, SmallMultipleChart.ChartAreaRowNames.Count);
            }

            /// <summary>
            /// Section titles are as wide as page titles are tall.
            /// </summary>
            private float SectionTitleWidth => SmallMultipleChart.TitleHeightPx;

            protected override void CreateObjectInfo(List<TitleInfo> titlepositions, List<ChartAreaInfo> areapositions)
            {
                Size grid = SmallMultipleChart.GridSize;
                float currentY = TopPadding;
                for (int ypos = 0; ypos < grid.Height; ypos++)
                {
                    // Each row begins with its section title, spanning the row's height at the
                    // left edge.
                    titlepositions.Add(new TitleInfo(SmallMultipleChart.ChartAreaRowNames[ypos], new PointF(0, currentY), new SizeF(SectionTitleWidth, AreaSize.Height), true));

                    // Areas start after the section title column.
                    float currentX = SectionTitleWidth;
                    for (int xpos = 0; xpos < grid.Width; xpos++)
                    {
                        // Y labels need both the layout's per-column choice and the template's
                        // label setting; Y2 additionally needs the Y2 axis enabled.
                        bool hasY = _params.HasYAxis(xpos) && SmallMultipleChart.Template.ChartArea.AxisY.LabelStyle.Enabled;
                        bool hasY2 = _params.HasY2Axis(xpos) && SmallMultipleChart.Template.ChartArea.AxisY2.Enabled && SmallMultipleChart.Template.ChartArea.AxisY2.LabelStyle.Enabled;
                        // Only the bottom row shows X labels.
                        bool hasX = ypos == grid.Height - 1 && SmallMultipleChart.Template.ChartArea.AxisX.LabelStyle.Enabled;

                        // Page titles are added once, with the top row, at TopPaddingPx, in the
                        // band that TopPadding reserves above the areas.
                        if (ypos == 0)
                            titlepositions.Add(new TitleInfo(SmallMultipleChart.ChartAreaColumnNames[xpos], new PointF(currentX, SmallMultipleChart.TopPaddingPx), new SizeF(AreaSize.Width, GetTitlesTotalHeight()), false));

                        // Page is the column and section the row, so ChartAreaInfos keys match the
                        // grid position.
                        areapositions.Add(new ChartAreaInfo(new PointF(currentX, currentY), hasX, hasY, hasY2, xpos, ypos, new Point(xpos, ypos)));
                        currentX = UpdateXPos(currentX, hasY, hasY2);
                    }
                    // Rows are one area height plus the row padding apart.
                    currentY += AreaSize.Height + YChartAreaPadding;
                }
            }
        }

        /// <summary>
        /// Page members wrapped into rows, each area with its page title above it.
        /// </summary>
        internal class WrapPageChartObjectBuilder : ChartObjectBuilder
        {
            internal WrapPageChartObjectBuilder(SmallMultipleChart smc) : base(smc) { }

            internal override void GetChartAreaCoordinates(int[] coords, out int chartareacol, out int chartarearow)
            {
                // This layout has a single row of members, so the row coordinate is always 0.
                chartareacol = coords[1 + GetChartAreaOffset()];
                chartarearow = 0;
            }

            internal override Paging GetPagingFromAxis(int Axis) => null;

            internal override void MoveMembersFromReportToChartPositions()
            {
                if (!HasSeries)
                {
                    SmallMultipleChart.ChartAreaColumnNames = SmallMultipleChart.SeriesNames;
                    SmallMultipleChart.SeriesNames = new List<string>();
                    // Slot 2 takes slot 1 before slot 1 is cleared, mirroring the names moved as
                    // pages.
                    SmallMultipleChart.RetrievedMembers[2] = SmallMultipleChart.RetrievedMembers[1];
                    SmallMultipleChart.RetrievedMembers[1] = new List<MemberInfoList>();
                }
            }

            /// <summary>Square-ish when auto arranged, otherwise as many columns as the minimum area width allows.</summary>
            internal override Size GetChartGridSize()
            {
                int count = SmallMultipleChart.ChartAreaColumnNames.Count;
                SizeF? min = SmallMultipleChart.ChartAreasMinSize;
                // Wrapping is left to the generator when auto arrange is on, or when no usable
                // minimum width exists. Otherwise the column count is the chart width over the
                // minimum area width, at least 1. For example, 800 / 250 gives 3.
                int? wrapAt = SmallMultipleChart.WrapChartAreasAutoArrange || min == null || min.Value.Width <= 0
                    ? (int?)null
                    : Math.Max(1, (int)(SmallMultipleChart.Width / min.Value.Width));
                return LayoutGenerator.GenerateWrappedSize(count, wrapAt);
            }

            protected override void GetPageAndSection(int areanum, out int page, out int section)
            {
                // Each area's page is its index in the column names, so ChartAreaInfos keys follow
                // that order and not the grid position.
                page = areanum;
                section = 0;
            }

            protected override void CreateObjectInfo(List<TitleInfo> titlepositions, List<ChartAreaInfo> areapositions)
            {
                Size grid = SmallMultipleChart.GridSize;
                int count = SmallMultipleChart.ChartAreaColumnNames.Count;
                float titleHeight = GetTitlesTotalHeight();
                float currentY = TopPadding;
                // areanum runs through the areas in reading order across all rows.
                for (int ypos = 0, areanum = 0; ypos < grid.Height; ypos++)
                {
                    float currentX = 0.0f;
                    // The inner loop stops once every name is placed, so the last row may be
                    // partly filled.
                    for (int xpos = 0; xpos < grid.Width && areanum < count; xpos++, areanum++)
                    {
                        bool hasY = _params.HasYAxis(xpos) && SmallMultipleChart.Template.ChartArea.AxisY.LabelStyle.Enabled;
                        // The final area also gets Y2 labels, even when the layout would not give
                        // its column any.
                        bool hasY2 = (_params.HasY2Axis(xpos) || areanum == count - 1) && SmallMultipleChart.Template.ChartArea.AxisY2.Enabled && SmallMultipleChart.Template.ChartArea.AxisY2.LabelStyle.Enabled;
                        // X labels go on the last area of each column, which may be on the row above
                        // the last when that row is not full.
                        bool hasX = areanum + grid.Width >= count && SmallMultipleChart.Template.ChartArea.AxisX.LabelStyle.Enabled;

                        GetPageAndSection(areanum, out int page, out int section);
                        // Each area's title sits directly above it. For the first row that is at
                        // TopPaddingPx, since TopPadding already includes the title height.
                        titlepositions.Add(new TitleInfo(SmallMultipleChart.ChartAreaColumnNames[areanum], new PointF(currentX, currentY - titleHeight), new SizeF(AreaSize.Width, titleHeight), false));
                        // GridPosition keeps the cell, while page carries the area's index.
                        areapositions.Add(new ChartAreaInfo(new PointF(currentX, currentY), hasX, hasY, hasY2, page, section, new Point(xpos, ypos)));
                        currentX = UpdateXPos(currentX, hasY, hasY2);
                    }
                    // Each further row also moves down by a title height, leaving room for that
                    // row's titles.
                    currentY += AreaSize.Height + YChartAreaPadding + titleHeight;
                }
            }
        }
    }
}
