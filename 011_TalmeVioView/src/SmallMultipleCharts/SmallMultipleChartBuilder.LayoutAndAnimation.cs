/*
 * Lays out the chart areas of a small-multiple chart and feeds animated query results into its
 * series. The grid builders give each area a position, page and section, and can first move series
 * members into area rows or columns. The parameter classes decide which grid columns show a Y or
 * Y2 axis. AnimationReaderHandler wraps a ValueQueryReader: it forwards everything about frame 0
 * to that reader and stores later frames in each IAnimatedSeries. At OnEnd it copies frame 0 into
 * the frame arrays, widens area Z ranges and builds bindable values. The axis calculation classes
 * adapt interval choice per area, and the customisers supply per-series defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.View.Charting;
using static TalmeVio.Model.SmallMultipleChart;
using Axis = TalmeVio.Model.Charting.Axis;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder : ChartBuilder
    {
        internal abstract partial class HorizontalOrVerticalChartObjectBuilder : ChartObjectBuilder
        {
            /// <summary>
            /// Walks the grid row by row and, inside each row, column by column, so areanum counts
            /// areas in row-major order. X restarts at 0 for each row and is advanced by
            /// UpdateXPos, which is given the axis flags so a column carrying axis labels can take
            /// extra width. Y advances by one area height plus YChartAreaPadding per row. For
            /// example, in a 3x2 grid the area at column 1 of row 1 gets areanum 4.
            /// </summary>
            protected override void CreateObjectInfo(List<TitleInfo> titlepositions, List<ChartAreaInfo> areapositions)
            {
                int areanum = 0;

                float currentY = TopPadding;

                for (int ypos = 0; ypos < SmallMultipleChart.GridSize.Height; ypos++)
                {
                    float currentX = 0.0f;

                    for (int xpos = 0; xpos < SmallMultipleChart.GridSize.Width; xpos++)
                    {
                        // The builder parameters decide whether the column should carry an axis,
                        // and the template can switch its labels off. With the default parameters
                        // only column 0 gets Y labels and only the last column gets Y2 labels.
                        bool HasY = _params.HasYAxis(xpos) && SmallMultipleChart.Template.ChartArea.AxisY.LabelStyle.Enabled;
                        bool HasY2 = _params.HasY2Axis(xpos) && SmallMultipleChart.Template.ChartArea.AxisY2.Enabled && SmallMultipleChart.Template.ChartArea.AxisY2.LabelStyle.Enabled;
                        // Only the bottom row of the grid shows X axis labels.
                        bool HasX = ypos == SmallMultipleChart.GridSize.Height - 1 && SmallMultipleChart.Template.ChartArea.AxisX.LabelStyle.Enabled;

                        // The subclass maps the running area number to a page and section. The
                        // horizontal builder puts each area on its own page, and the vertical
                        // builder puts each area in its own section.
                        GetPageAndSection(areanum, out int page, out int section);
                        areapositions.Add(new ChartAreaInfo(new PointF(currentX, currentY), HasX, HasY, HasY2, page, section, new Point(xpos, ypos)));
                        currentX = UpdateXPos(currentX, HasY, HasY2);
                        areanum++;
                    }

                    currentY += AreaSize.Height + YChartAreaPadding;
                }
            }
        }
        internal class HorizontalChartObjectBuilder : HorizontalOrVerticalChartObjectBuilder
        {
            internal HorizontalChartObjectBuilder(SmallMultipleChart smc) : base(smc) { }
            /// <summary>
            /// A horizontal layout has a single row, so only the column is read, from the
            /// coordinate just after the offset returned by GetChartAreaOffset.
            /// </summary>
            internal override void GetChartAreaCoordinates(int[] coords, out int chartareacol, out int chartarearow)
            {
                int chartareaoffset = GetChartAreaOffset();
                chartareacol = coords[1 + chartareaoffset];
                chartarearow = 0;
            }
            /// <summary>
            /// Only the Chapters axis produces paging, and it is taken from the Columns axis. Every
            /// other axis gets no paging.
            /// </summary>
            internal override Paging GetPagingFromAxis(int Axis)
            {
                if (LogicalAxisFromAxis(Axis) == (int)TalmeVio.Data.ReportDefinition.Axes.Chapters)
                {
                    return GetPagingFromAxis(TalmeVio.Data.ReportDefinition.Axes.Columns);
                }
                else
                {
                    return null;
                }
            }
            /// <summary>
            /// When there is no series axis, the series members become the area columns: names and
            /// retrieved members move from slot 1 to slot 2, and the series lists are left empty.
            /// With a series axis, the members already sit where the horizontal layout expects
            /// them.
            /// </summary>
            internal override void MoveMembersFromReportToChartPositions()
            {
                if (!HasSeries)
                {
                    SmallMultipleChart.ChartAreaColumnNames = SmallMultipleChart.SeriesNames;
                    SmallMultipleChart.SeriesNames = new List<string>();
                    SmallMultipleChart.RetrievedMembers[2] = SmallMultipleChart.RetrievedMembers[1];
                    SmallMultipleChart.RetrievedMembers[1] = new List<MemberInfoList>();
                }
            }
            /// <summary>
            /// Reads ChartAreaColumnNames, which MoveMembersFromReportToChartPositions fills from
            /// the series names when there is no series axis. For example, four column names give a
            /// 4x1 grid.
            /// </summary>
            internal override Size GetChartGridSize()
            {
                return new Size(SmallMultipleChart.ChartAreaColumnNames.Count, 1);
            }
            protected override void GetPageAndSection(int areanum, out int page, out int section)
            {
                page = areanum;
                section = 0;
            }
        }
        internal class VerticalChartObjectBuilder : HorizontalOrVerticalChartObjectBuilder
        {
            internal VerticalChartObjectBuilder(SmallMultipleChart smc) : base(smc) { }
            /// <summary>
            /// A vertical layout has a single column, so only the row is read, from the coordinate
            /// just after the offset.
            /// </summary>
            internal override void GetChartAreaCoordinates(int[] coords, out int chartareacol, out int chartarearow)
            {
                int chartareaoffset = GetChartAreaOffset();
                chartareacol = 0;
                chartarearow = coords[1 + chartareaoffset];
            }
            /// <summary>
            /// Paging for the Chapters axis comes from the Rows axis here. All other axes get none.
            /// </summary>
            internal override Paging GetPagingFromAxis(int Axis)
            {
                if (LogicalAxisFromAxis(Axis) == (int)TalmeVio.Data.ReportDefinition.Axes.Chapters)
                {
                    return GetPagingFromAxis(TalmeVio.Data.ReportDefinition.Axes.Rows);
                }
                else
                {
                    return null;
                }
            }
            /// <summary>
            /// Rows take whichever slot currently holds the area members. With series, the column
            /// members in slot 2 move to slot 3. Without series, the series members in slot 1 move
            /// to slot 3. The source lists are replaced by empty ones in both cases.
            /// </summary>
            internal override void MoveMembersFromReportToChartPositions()
            {
                if (HasSeries)
                {
                    SmallMultipleChart.ChartAreaRowNames = SmallMultipleChart.ChartAreaColumnNames;
                    SmallMultipleChart.ChartAreaColumnNames = new List<string>();
                    SmallMultipleChart.RetrievedMembers[3] = SmallMultipleChart.RetrievedMembers[2];
                    SmallMultipleChart.RetrievedMembers[2] = new List<MemberInfoList>();
                }
                else
                {
                    SmallMultipleChart.ChartAreaRowNames = SmallMultipleChart.SeriesNames;
                    SmallMultipleChart.SeriesNames = new List<string>();
                    SmallMultipleChart.RetrievedMembers[3] = SmallMultipleChart.RetrievedMembers[1];
                    SmallMultipleChart.RetrievedMembers[1] = new List<MemberInfoList>();
                }
            }
            /// <summary>
            /// One column and one row per area row name. For example, three row names give a 1x3
            /// grid.
            /// </summary>
            internal override Size GetChartGridSize()
            {
                return new Size(1, SmallMultipleChart.ChartAreaRowNames.Count);
            }
            protected override void GetPageAndSection(int areanum, out int page, out int section)
            {
                page = 0;
                section = areanum;
            }
        }
        /// <summary>
        /// Lays out exactly one area with no titles, at grid point (0,0), page 0 and section 0.
        /// </summary>
        internal class SingleAreaChartObjectBuilder : ChartObjectBuilder
        {
            internal SingleAreaChartObjectBuilder(SmallMultipleChart smc) : base(smc) { }
            internal override int GetStandardAxisCount()
            {
                return 1;
            }
            internal override void GetChartAreaCoordinates(int[] coords, out int chartareacol, out int chartarearow)
            {
                chartareacol = 0;
                chartarearow = 0;
            }
            internal override Paging GetPagingFromAxis(int Axis)
            {
                return null;
            }
            internal override void MoveMembersFromReportToChartPositions()
            {
                //The series members arrive in axis3 so nothing needs to be done
            }
            /// <summary>
            /// Needs two axes when a series axis is defined and one otherwise.
            /// </summary>
            protected override bool HasAllAxes
            {
                get
                {
                    int axesnum = TalmeVio.Model.SmallMultipleChart.AxisDefined(SmallMultipleChart.SeriesAxis) ? 2 : 1;
                    return HasAxesCount(axesnum);
                }
            }
            internal override Size GetChartGridSize()
            {
                return new Size(1, 1);
            }
            /// <summary>
            /// A single area has no area titles, so no height is reserved for them.
            /// </summary>
            protected override float GetTitlesTotalHeight()
            {
                return 0.0f;
            }
            /// <summary>
            /// Places the single area at the left edge, below the top padding. The X flag depends
            /// only on the template because the one area is also the bottom row.
            /// </summary>
            protected override void CreateObjectInfo(List<TitleInfo> titlepositions, List<ChartAreaInfo> areapositions)
            {
                float currentY = TopPadding;
                float currentX = 0.0f;
                bool HasY = _params.HasYAxis(0) && SmallMultipleChart.Template.ChartArea.AxisY.LabelStyle.Enabled;
                bool HasY2 = _params.HasYAxis(0) && SmallMultipleChart.Template.ChartArea.AxisY2.Enabled && SmallMultipleChart.Template.ChartArea.AxisY2.LabelStyle.Enabled;
                bool HasX = SmallMultipleChart.Template.ChartArea.AxisX.LabelStyle.Enabled;
                areapositions.Add(new ChartAreaInfo(new PointF(currentX, currentY), HasX, HasY, HasY2, 0, 0, new Point(0, 0)));
            }
        }

        /// <summary>
        /// Holds the default axis placement: one Y axis on the leftmost column and one Y2 axis on
        /// the rightmost column.
        /// </summary>
        internal class ChartObjectBuilderParameters
        {
            protected SmallMultipleChart _smc;
            public ChartObjectBuilderParameters(SmallMultipleChart smc)
            {
                _smc = smc;
            }
            public virtual int YAxisCount => 1;
            public virtual int Y2AxisCount => 1;

            public virtual bool HasYAxis(int xpos) => xpos == 0;
            /// <summary>
            /// For example, with a grid width of 3, Y2 is shown on column 2. With a width of 1,
            /// column 0 gets both Y and Y2.
            /// </summary>
            public virtual bool HasY2Axis(int xpos) => xpos == _smc.GridSize.Width - 1;
        }

        /// <summary>
        /// Bump charts give every column its own Y and Y2 axis, so the axis counts equal the grid
        /// width.
        /// </summary>
        internal class BumpChartObjectBuilderParameters : ChartObjectBuilderParameters
        {
            public BumpChartObjectBuilderParameters(SmallMultipleChart smc) : base(smc) { }
            public override int YAxisCount => _smc.GridSize.Width;

            public override int Y2AxisCount => _smc.GridSize.Width;
            public override bool HasYAxis(int xpos) => true;
            public override bool HasY2Axis(int xpos) => true;
        }

        /// <summary>
        /// Sits between the query reader and a ValueQueryReader. Everything outside the animation
        /// axis, and every frame-0 cell, goes to the wrapped reader. Cells of later frames are
        /// written straight into the animated series arrays.
        /// </summary>
        private class AnimationReaderHandler : QueryReaderHandler
        {
            private SmallMultipleChart _chart;
            private ValueQueryReader _handler;

            /// <summary>
            /// Axis number, unique name and properties for each axis info entry, kept in the order
            /// they were reported.
            /// </summary>
            private List<Tuple<int, String, List<string>>> _axesInfos;
            /// <summary>
            /// Set on every OnAxesInfo call, so it ends as the axis of the last entry reported.
            /// </summary>
            private int _animationAxis;

            /// <summary>
            /// Number of positions counted on each axis, indexed 0 up to _animationAxis.
            /// </summary>
            protected int[] m_AxisSizes;
            protected int[] m_TotalSizes;
            /// <summary>
            /// Member count of the first dimension in slot 0, used as the length of each frame's
            /// category array.
            /// </summary>
            private int categoryCount;
            /// <summary>
            /// Member count of the first animation dimension in slot 4, used as the number of
            /// frames.
            /// </summary>
            private int animationCount;
            /// <summary>
            /// Index in xyzPosToAxis whose value is 2, the Z store, or -1 when there is no Z store.
            /// </summary>
            private int zPosition;

            private int[] xyzPosToAxis;     // Map from series type positions to axis
            private int animFrame1CellIndex;    // Recording start of the frame > 0 in order to do nullfill for frame0)
            private int lastCellIndex = -1;     // start of the last cell to do backfilling

            /// <summary>
            /// currentSeries caches the lookup for the last (series, page, section) triple, so runs
            /// of cells for the same series do not repeat the name search.
            /// </summary>
            private IAnimatedSeries currentSeries;   // for speeding up searching
            private int currentSeriesIdx = -1;
            private int currentPageIdx = -1;
            private int currentSectionIdx = -1;

            internal AnimationReaderHandler(SmallMultipleChart chart, ValueQueryReader handler)
            {
                _chart = chart;
                _handler = handler;
            }

            public override bool ReadAxesInfo => true;
            public override bool ReadAxes => true;
            public override bool ReadCellData => true;

            public override void OnBegin()
            {
                _handler.OnBegin();
            }
            public override void OnBeforeAxesInfo()
            {
                _axesInfos = new List<Tuple<int, String, List<string>>>();
            }
            /// <summary>
            /// Entries are buffered rather than forwarded, because the animation axis is known only
            /// after the last entry has arrived.
            /// </summary>
            public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
            {
                _axesInfos.Add(System.Tuple.Create<int, String, List<string>>(Axis, UniqueName, Properties));
                _animationAxis = Axis;
            }
            /// <summary>
            /// Forwards entries to the wrapped reader until the first one on the animation axis, so
            /// that reader never learns about the animation axis.
            /// </summary>
            public override void OnAfterAxesInfo()
            {
                _handler.OnBeforeAxesInfo();
                foreach (Tuple<int, String, List<string>> t in _axesInfos)
                {
                    if (t.Item1 == _animationAxis) break;
                    _handler.OnAxesInfo(t.Item1, t.Item2, t.Item3);
                }
                _handler.OnAfterAxesInfo();

                // Grows RetrievedMembers so that the animation axis index is valid. It then adds
                // one MemberInfoList per animation-axis entry, one for each of its dimensions.
                while (_chart.RetrievedMembers.Count <= _animationAxis) { _chart.RetrievedMembers.Add(new List<MemberInfoList>()); }

                foreach (Tuple<int, String, List<string>> t in _axesInfos)
                {
                    if (t.Item1 == _animationAxis)
                    {
                        _chart.RetrievedMembers[_animationAxis].Add(new MemberInfoList(t.Item2));
                    }
                }
            }
            public override void OnBeforeAxes()
            {
                // Sized for axes 0 through the animation axis, which assumes the axes arrive
                // numbered from 0.
                m_AxisSizes = new int[_animationAxis + 1];
                _handler.OnBeforeAxes();
            }

            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                // A position contributes one call per dimension. Counting only dimension 0 gives
                // the number of positions on the axis.
                if (DimensionIndex == 0) m_AxisSizes[Axis]++;

                // Handle the animation axis separately, the others perform normally
                if (Axis == _animationAxis)
                {
                    // Animation members are stored here directly. The wrapped reader never sees
                    // them, so its axis sizes exclude the animation axis.
                    _chart.RetrievedMembers[Axis][DimensionIndex].Add(new MemberInfo(UniqueName, Caption, LevelNumber, DisplayInfo, Properties));
                }
                else
                {
                    _handler.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
                }
            }

            public override void OnFormatInfo(string defaultFormat, Dictionary<string, string> measureFormats)
            {
                _handler.OnFormatInfo(defaultFormat, measureFormats);
            }

            public override void OnAfterAxes()
            {
                // Computed from the sizes that include the animation axis, so cell ordinals
                // received here can be decoded into full coordinates.
                m_TotalSizes = QueryReaderHandler.GetTotalSizes(m_AxisSizes);

                // Slot 4 is the fixed home of the animation members. Moving them leaves an empty
                // list at their original axis.
                if (_animationAxis != 4)
                {
                    // Move the animation members to axis 4
                    _chart.RetrievedMembers[4] = _chart.RetrievedMembers[_animationAxis];
                    _chart.RetrievedMembers[_animationAxis] = new List<MemberInfoList>();
                }

                // Just to make it quicker to locate later on
                categoryCount = _chart.RetrievedMembers[0].FirstOrDefault()?.Count() ?? 0;
                animationCount = _chart.RetrievedMembers[4].FirstOrDefault()?.Count() ?? 0;

                // Each entry maps a value position in a cell to a store: 0 is Y, 1 is X and 2 is
                // Z. Positions past the end of the array are tooltip values.
                xyzPosToAxis = _handler.GetStoreValuePositions();
                zPosition = xyzPosToAxis.IndexOf(2);

                _handler.OnAfterAxes();
            }
            public override void OnBeforeCells()
            {
                // Find the cell ordinal at which the second frame of the animation axis starts.
                int[] animationCoord = new int[m_TotalSizes.Length];

                // Every other coordinate stays 0, so the result is the ordinal of the first cell
                // whose animation coordinate is 1.
                animationCoord[animationCoord.Length - 1] = 1; // Second bit of the animation axis
                animFrame1CellIndex = GetCellOrdinalFromTotalSizes(m_TotalSizes, animationCoord);

                _handler.OnBeforeCells();
            }
            // Ensure any cells after the null cell that marks the start of frame1 are sent for frame 0
            private void SendMissingNullCells(int CellIndex)
            {
                for (int index = lastCellIndex + 1; index < CellIndex; ++index)
                {
                    _handler.OnCell(index, null, null, null);
                }
            }
            public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
            {
                int[] coords = GetCoordinatesFromTotalSizes(m_TotalSizes, CellIndex);
                int animationPosition = coords[_animationAxis];

                // Frame-0 cells keep their original ordinal, which matches what the wrapped reader
                // expects, because the animation coordinate is 0.
                if (animationPosition == 0)
                {
                    // First frame, call the handler normally
                    SendMissingNullCells(CellIndex);

                    _handler.OnCell(CellIndex, Value, FormatString, Properties);
                }
                else
                {
                    // Have we found the start of the second frame?  If so the cells of the first
                    // frame not sent yet need back-filling with nulls now.
                    if (animFrame1CellIndex > -1)
                    {
                        // Runs once, at the first later-frame cell: it closes frame 0 for the
                        // wrapped reader before any values are written into the frame arrays.
                        AnimationFrame0Completed();
                    }

                    // For the other frames, we need to pick apart the cell and translate it into the
                    // correct slot of the animated series storage.
                    _handler.GetCellCoordinates(coords, out int pos, out int catpos, out int seriesnum, out int pagenum, out int sectionnum);

                    // The series is looked up by name only when the series, page or section
                    // changes. When the name matches no series, or the series is not an
                    // IAnimatedSeries, currentSeries is null and the cell's value is dropped.
                    if ((seriesnum != currentSeriesIdx) || (pagenum != currentPageIdx) || (sectionnum != currentSectionIdx))
                    {
                        string seriesname = GetSeriesName(pagenum, sectionnum, seriesnum);

                        _chart.Chart.Series.TryGetSeries(seriesname, out TalmeVio.Model.Charting.Series ser);
                        currentSeries = ser as IAnimatedSeries;

                        currentSeriesIdx = seriesnum;
                        currentPageIdx = pagenum;
                        currentSectionIdx = sectionnum;
                    }

                    if (currentSeries != null)
                    {
                        GetAnimationValues(currentSeries, pos, out double?[][] xyzValues, out double?[][][] tooltipValues);
                        if (xyzValues != null)
                        {
                            // The wrapped reader already placed this cell's store position and
                            // category into pos and catpos. The value goes into the array for its
                            // frame, at its category.
                            xyzValues[animationPosition][catpos] = Value;

                            // The Z range is widened across every later frame, so the area's Z
                            // scale can cover the whole animation. Frame-0 values are not included
                            // here.
                            if (zPosition != -1 && pos == zPosition && Value != null)
                            {
                                // Maintain animated min/max values
                                IZSmallMultipleSeries zser = (IZSmallMultipleSeries)currentSeries;
                                zser.ZMinimum = Math.Min(zser.ZMinimum, Value.Value);
                                zser.ZMaximum = Math.Max(zser.ZMaximum, Value.Value);
                            }
                        }
                        else
                        {
                            // Tooltip positions follow the value positions. For example, with two
                            // value stores and pos 3, the value goes to tooltip slot 1.
                            int tt_pos = pos - xyzPosToAxis.Length;
                            tooltipValues[animationPosition][catpos][tt_pos] = Value;
                        }
                    }
                }

                // Only this overload records lastCellIndex, which the null back-fill starts from.
                lastCellIndex = CellIndex;
            }
            /// <summary>
            /// Fills frame 0 with null cells up to the first cell of frame 1, then ends the cell
            /// phase of the wrapped reader. Setting the marker to -1 stops both steps from running
            /// again.
            /// </summary>
            private void AnimationFrame0Completed()
            {
                SendMissingNullCells(animFrame1CellIndex);
                _handler.OnAfterCells();
                animFrame1CellIndex = -1;
            }

            /// <summary>
            /// Returns the frame array that a value position writes to, creating it on first use.
            /// Exactly one of the two outputs is non-null. Position -1 writes to Y values, and a
            /// store number other than 0, 1 or 2 throws IndexOutOfRangeException.
            /// </summary>
            private void GetAnimationValues(IAnimatedSeries series, int position, out double?[][] xyzValues, out double?[][][] tooltipValues)
            {
                if (position >= xyzPosToAxis.Length)
                {
                    xyzValues = null;
                    if (series.TooltipValues == null)
                        series.TooltipValues = CreateEmptyFrameTooltipData();
                    tooltipValues = series.TooltipValues;
                }
                else
                {
                    tooltipValues = null;

                    if (position == -1)
                    {
                        // No Y values yet
                        if (series.YValues == null)
                            series.YValues = CreateEmptyFrameData();
                        xyzValues = series.YValues;

                    }
                    else switch (xyzPosToAxis[position])
                        {
                            case 0:
                                if (series.YValues == null)
                                    series.YValues = CreateEmptyFrameData();
                                xyzValues = series.YValues;
                                break;

                            case 1:
                                if (series.XValues == null)
                                    series.XValues = CreateEmptyFrameData();
                                xyzValues = series.XValues;
                                break;

                            case 2:
                                if (series.ZValues == null)
                                    series.ZValues = CreateEmptyFrameData();
                                xyzValues = series.ZValues;
                                break;

                            default:
                                throw new System.IndexOutOfRangeException();
                        }
                }
            }

            /// <summary>
            /// Builds one array per frame, each with one null slot per category. For example, 3
            /// frames and 5 categories give 3 arrays of 5 nulls.
            /// </summary>
            private double?[][] CreateEmptyFrameData()
            {
                double?[][] data = new double?[this.animationCount][];
                for (int i = 0; i < data.Length; ++i)
                    data[i] = new double?[categoryCount];
                return data;
            }
            /// <summary>
            /// Indexed by frame, then category, then tooltip member. Each innermost array has one
            /// slot per tooltip member, and all slots start null.
            /// </summary>
            private double?[][][] CreateEmptyFrameTooltipData()
            {
                int tt_count = _chart.RetrievedMembers.TooltipMembers.Count;
                double?[][][] data = new double?[this.animationCount][][];
                for (int frame_offset = 0; frame_offset < data.Length; ++frame_offset)
                {
                    data[frame_offset] = new double?[categoryCount][];
                    var arr = data[frame_offset];
                    for (int cat_offset = 0; cat_offset < arr.Length; ++cat_offset)
                    {
                        arr[cat_offset] = new double?[tt_count];
                    }
                }
                return data;
            }
            /// <summary>
            /// Error cells are forwarded only for frame 0. Later frames keep no error, so their
            /// slot stays null.
            /// </summary>
            public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
            {
                int[] coords = GetCoordinatesFromTotalSizes(m_TotalSizes, CellIndex);
                int animationCoordOrdinal = coords[_animationAxis];

                if (animationCoordOrdinal == 0)
                {
                    _handler.OnCell(CellIndex, ErrorNumber, ErrorDescription, Properties);
                }
            }
            /// <summary>
            /// Text cells are also forwarded only for frame 0.
            /// </summary>
            public override void OnCell(int CellIndex, String Text, OrderedDictionary<string, string> Properties)
            {
                int[] coords = GetCoordinatesFromTotalSizes(m_TotalSizes, CellIndex);
                int animationCoordOrdinal = coords[_animationAxis];

                if (animationCoordOrdinal == 0)
                {
                    _handler.OnCell(CellIndex, Text, Properties);
                }
            }
            /// <summary>
            /// When no later-frame value cell arrived, frame 0 has not been closed yet. It is
            /// closed here, so the wrapped reader still receives its null back-fill and
            /// OnAfterCells.
            /// </summary>
            public override void OnAfterCells()
            {
                if (animFrame1CellIndex > -1)
                {
                    // Null fill missing from the frame 0 only
                    AnimationFrame0Completed();
                }
            }

            /// <summary>
            /// The order matters: frame 0 must be copied in before Z ranges and bindable values are
            /// derived from the frame arrays. The wrapped reader's OnEnd runs last.
            /// </summary>
            public override void OnEnd()
            {
                FillFirstFrameData();

                UpdateZMinMax();

                UpdateBindableData();

                _handler.OnEnd();
            }

            /// <summary>
            /// Frame 0 reached the series only through the wrapped reader, so slot 0 of each frame
            /// array is copied from the series' own arrays. The copy takes categoryCount entries,
            /// and reference series are skipped.
            /// </summary>
            private void FillFirstFrameData()
            {
                // Every series store needs copying in to the first frame, if it is missing
                bool hasYAxis = xyzPosToAxis.Contains(0);
                bool hasXAxis = xyzPosToAxis.Contains(1);
                bool hasZAxis = xyzPosToAxis.Contains(2);
                foreach (var ser in _chart.Chart.Series)
                {
                    if (IsSeriesAnimatable(ser))
                    {
                        IAnimatedSeries animser = (IAnimatedSeries)ser;

                        if (hasYAxis)
                        {
                            if (animser.YValues == null)
                                animser.YValues = CreateEmptyFrameData();

                            // Creates the frame arrays here when no later frame wrote to them, so
                            // single-frame data still gets animated Y values.
                            System.Array.Copy(((IYSmallMultipleSeries)ser).YValues, animser.YValues[0], categoryCount);
                        }

                        if (hasXAxis)
                        {
                            if (animser.XValues == null)
                                animser.XValues = CreateEmptyFrameData();

                            System.Array.Copy(((IXYSmallMultipleSeries)ser).XValues, animser.XValues[0], categoryCount);
                        }

                        if (hasZAxis)
                        {
                            if (animser.ZValues == null)
                                animser.ZValues = CreateEmptyFrameData();

                            System.Array.Copy(((IZSmallMultipleSeries)ser).ZValues, animser.ZValues[0], categoryCount);
                        }

                        if (_chart.HasTooltips)
                        {
                            if (animser.TooltipValues == null)
                                animser.TooltipValues = CreateEmptyFrameTooltipData();

                            // The elements are per-category tooltip arrays. Array.Copy copies
                            // their references, so frame 0 shares them with the series.
                            System.Array.Copy(((IYSmallMultipleSeries)ser).TooltipValues, animser.TooltipValues[0], categoryCount);
                        }
                    }
                }
            }
            /// <summary>
            /// Widens each animatable series' chart area Z range with the minimum and maximum
            /// gathered from the later frames. The area is found by the series' page and section.
            /// </summary>
            private void UpdateZMinMax()
            {
                if (_chart.HasZValues)
                {
                    foreach (var ser in _chart.Chart.Series)
                    {
                        var yser = (IYSmallMultipleSeries)ser;

                        if (IsSeriesAnimatable(yser))
                        {
                            var zser = (IZSmallMultipleSeries)yser;

                            var area = _chart.ChartAreaInfos[new Point(yser.ChartAreaPage, yser.ChartAreaSection)];
                            area.ZMinimum = Math.Min(area.ZMinimum, zser.ZMinimum);
                            area.ZMaximum = Math.Max(area.ZMaximum, zser.ZMaximum);
                        }
                    }
                }
            }

            /// <summary>
            /// A series can be animated only when it reports a series type and that type is not
            /// Reference.
            /// </summary>
            private static bool IsSeriesAnimatable<T>(T ser)
            {
                ITypedSeries ots = ser as ITypedSeries;
                return ots != null && ots.SeriesType != TalmeVio.Model.Charting.SeriesTypes.Reference;
            }
            /// <summary>
            /// Under Break handling the raw frames are used unchanged. Otherwise each frame of each
            /// data series is turned into plain doubles by TransformNullsAndErrors. YValues is
            /// expected to exist, which FillFirstFrameData ensures when a Y store is present.
            /// </summary>
            private void UpdateBindableData()
            {
                if (_chart.BlankValueHandling == DisplayBlanksType.Break)
                    return;

                // Transform the blanks and errors of every frame according to the blank value handling
                foreach (var ser in _chart.Chart.Series.OfType<ITypedSeries>().Where(s => s.SeriesType == TalmeVio.Model.Charting.SeriesTypes.Data).OfType<IAnimatedSeries>())
                {
                    double[][] bindable = new double[ser.YValues.Length][];
                    for (int anim = 0; anim < ser.YValues.Length; anim++)
                    {
                        double[] bindablevalues = TransformNullsAndErrors(ser.YValues[anim], _chart.BlankValueHandling);
                        bindable[anim] = bindablevalues;
                    }
                    ser.BindableYValues = bindable;
                }
            }
        }

        private class SmallMultipleAxisCalculation : AxisCalculation
        {
            protected SmallMultipleChart _smc;
            /// <summary>
            /// Sets the most interval marks allowed across one area's value range before the
            /// interval is doubled.
            /// </summary>
            private const int MaxIntervalMarksPerArea = 5;

            internal SmallMultipleAxisCalculation(SmallMultipleChart smc, SizeF size) : base(smc.Chart, smc.Template, size) { _smc = smc; }

            protected override void CheckMinMax(Axis axis, TalmeVio.Model.MinMax m)
            {
                base.CheckMinMax(axis, m);
            }
            /// <summary>
            /// Doubles the interval until five intervals cover the range. For example, with a range
            /// of 0 to 100 and an interval of 10, 10 becomes 20, and 20*5 = 100 stops the loop. A
            /// missing range, NaN or zero leaves the interval unchanged.
            /// </summary>
            protected override void CheckInterval(TalmeVio.Model.MinMax m, ref double Interval)
            {
                if (m == null || Double.IsNaN(Interval) || Interval == 0.0)
                    return;

                double size = m.Max - m.Min;
                while (Interval * MaxIntervalMarksPerArea < size)
                {
                    Interval = Interval * 2;
                }
            }
            /// <summary>
            /// A positive interval set on the template's matching axis replaces the calculated one.
            /// </summary>
            protected override void SetIntervals(Axis axis, double Interval)
            {
                var template = _smc.Template.ChartArea.Axes[axis.Type];
                if (!Double.IsNaN(template.Interval) && template.Interval > 0)
                    Interval = template.Interval;
                base.SetIntervals(axis, Interval);
            }

            /// <summary>
            /// Builds series calculations that take outliers into account, using the chart
            /// template.
            /// </summary>
            protected override SeriesCalculation CreateSeriesCalculation(IAutoScaleSeries ser) =>
                SeriesCalculationWithOutliers.Create(ser.Series.ChartType, ser.TypeEx, _smc.Template);
        }

        /// <summary>
        /// Uses the first business chart part for series calculations. A series goes to the
        /// business calculation when the business rules accept it, and to the base rule otherwise.
        /// </summary>
        private class SmallMultipleBusinessAxisCalculation : SmallMultipleAxisCalculation
        {
            public SmallMultipleBusinessAxisCalculation(SmallMultipleChart smc, SizeF plotArea) : base(smc, plotArea) { }

            protected override SeriesCalculation CreateSeriesCalculation(IAutoScaleSeries ser) =>
                BusinessChartSeriesCalculation.Create(ser.Series.ChartType, ser.TypeEx, Part);

            protected override bool UseSeriesCalculationForSeries(SeriesCalculation calc, IAutoScaleSeries ser)
            {
                if (BusinessChartAutoAxis.UseBusinessSeriesCalculationForSeries(calc, ser))
                    return true;
                return base.UseSeriesCalculationForSeries(calc, ser);
            }

            private BusinessChartPart Part => _smc.BusinessChart.Parts[0];
        }

        /// <summary>
        /// Default customisation: no custom series template, and tooltip and label formats are
        /// returned unchanged.
        /// </summary>
        private class ChartCustomiser
        {
            protected SmallMultipleChart _smc;
            internal ChartCustomiser(SmallMultipleChart smc) { _smc = smc; }

            internal virtual TalmeVio.Model.Charting.CustomSeriesTemplate GetTemplate(int idx, IYSmallMultipleSeries ser) => null;

            internal virtual string GetDefaultTooltipFormat(int idx, string formatString) => formatString;


            internal virtual string GetDefaultLabelFormat(int idx, string formatString) => formatString;

        }

        private partial class BusinessChartCustomiser : ChartCustomiser
        {
            internal BusinessChartCustomiser(SmallMultipleChart smc) : base(smc) { }
            private BusinessChartPart Part => _smc.BusinessChart.Parts[0];

            /// <summary>
            /// Wraps chart series indices around the part's series list. For example, with 3 part
            /// series, index 4 maps to 1.
            /// </summary>
            private int ChartSeriesIndexToPartSeriesIndex(int idx) => idx % Part.Series.Count;
        }
    }
}
