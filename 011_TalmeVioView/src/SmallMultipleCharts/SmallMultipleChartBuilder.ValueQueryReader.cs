/*
 * Reads a multidimensional query result into a small-multiple chart and lays out its series across
 * a grid of chart areas. Axis metadata first builds per-axis member lists. Each axis member is
 * then routed to the category, series, chart-area column or chart-area row lists, or, on the value
 * axis, to the XYZ or tooltip members, and paging windows decide what is kept. After the axes, a
 * layout builder creates the chart objects and customised tuples and slice highlights resolve
 * legend colours. Cells are then decoded into coordinates and buffered, and a series is flushed
 * each time the page, section or series changes. The handlers depend on state set by earlier ones,
 * so they must run in the order OnBeforeAxesInfo, OnAxesInfo, OnBeforeAxes, OnAxes, OnAfterAxes,
 * OnCell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.Grid;
using static TalmeVio.Model.SmallMultipleChart;
using TalmeVio.Resources;
using ReportDefinition = TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder : ChartBuilder
    {
        private partial class BusinessChartCustomiser : ChartCustomiser
        {
            /// <summary>
            /// Converts the chart series index to the part's series index and looks up that series'
            /// "series" style; when no such style exists, TryGetValue leaves the result at the
            /// type's default.
            /// </summary>
            internal override CustomSeriesTemplate GetTemplate(int idx, IYSmallMultipleSeries ser)
            {
                int partIndex = ChartSeriesIndexToPartSeriesIndex(idx);
                Part.Series[partIndex].Styles.TryGetValue("series", out CustomSeriesTemplate result);
                return result;
            }

            internal override string GetDefaultLabelFormat(int idx, string formatString)
            {
                /* When calculate is set to change from value in either direction,
                 * make the variance negative if it's going to be displayed as negative.
                 * Having this really visible on the chart makes it much clearer and also
                 * provides better contrast. */
                int partIndex = ChartSeriesIndexToPartSeriesIndex(idx);
                // Only a Rebase calculation with a non-empty, single-section format is rewritten;
                // a format that already contains ";" defines its own sections and is returned
                // unchanged.
                if (Part.Series[partIndex].Calculation == BusinessChartSeries.CalculationTypes.Rebase &&
                    !StringExtensions.IsNullOrEmpty(formatString) &&
                    !formatString.Contains(";", StringComparison.Ordinal))
                {
                    // Builds explicit positive and negative sections so positives carry a sign
                    // too; for example "0.0%" becomes "+0.0%;-0.0%;".
                    return "+" + formatString + ";-" + formatString + ";";
                }

                return formatString;
            }
        }

        /// <summary>
        /// Carries the paging-truncation flag out of a populate run; it is set once in the
        /// constructor and read-only afterwards.
        /// </summary>
        public struct PopulateResult
        {
            private bool _truncatedDueToPaging;

            internal PopulateResult(bool truncatedDueToPaging)
            {
                _truncatedDueToPaging = truncatedDueToPaging;
            }

            public bool TruncatedDueToPaging
            {
                get { return _truncatedDueToPaging; }
            }
        }

        protected abstract partial class ValueQueryReader : QueryReaderHandler
        {
            /// <summary>
            /// Set in OnBeforeAxes from whether a series axis is defined; without it
            /// GetCellCoordinates reports every cell as series 0.
            /// </summary>
            protected bool m_HasSeries;
            /// <summary>
            /// True when the chart has multiple values. Query axis 0 then holds the value members
            /// (XYZ and tooltips), and every other query axis maps to chart axis one lower.
            /// </summary>
            protected bool m_HasValueAxis;
            /// <summary>
            /// Number of value positions stored as chart values; value positions at or above this
            /// count are tooltip values, stored at index position minus this count.
            /// </summary>
            protected int m_xyzValueCount;
            /// <summary>
            /// Its length sets how many category slots ResetTooltips allocates for the tooltip
            /// store.
            /// </summary>
            protected double?[] m_YValues;
            /// <summary>
            /// Number of tuples seen on each query axis, counted only on DimensionIndex 0 calls,
            /// and used to size the cell coordinate decoding.
            /// </summary>
            protected int[] m_AxisSizes;
            /// <summary>
            /// Built in OnAfterAxes from m_AxisSizes; OnCell needs it to turn a flat cell index
            /// into per-axis positions.
            /// </summary>
            protected int[] m_TotalSizes;
            /// <summary>
            /// Paging window for each query axis, indexed the same way as the Axis argument of
            /// OnAxes.
            /// </summary>
            protected Paging[] m_PagingsByAxis;
            protected Paging m_PagePaging;
            /// <summary>
            /// Page paging comes from the report's Columns axis and section paging from its Rows
            /// axis; OnCell applies them to chart-area page and section positions.
            /// </summary>
            protected Paging m_SectionPaging;
            private List<string> ChartAreasWithSeries;
            /// <summary>
            /// Layout builder picked by CreateObjectBuilder in OnBeforeAxes; it supplies the axis
            /// count, paging, colour indexes and chart-area coordinates used by the later handlers.
            /// </summary>
            private ChartObjectBuilder m_ObjBuilder;
            protected ChartBuilder _chartBuilder;

            /// <summary>
            /// Keyed by position along the series axis (or the row axis) and filled in OnAfterAxes;
            /// GetRetrievedLegendColors reads the series map, so it must be built first.
            /// </summary>
            internal Dictionary<int, CustomisedTuple> CustomTuplesBySeries;
            internal Dictionary<int, CustomisedTuple> CustomTuplesByRow;
            internal Dictionary<int, GridSliceHighlight> SliceHighlightsBySeries;

            // mark-up of tooltip storage
            private List<Dictionary<string, string>> HierMetadata;

            // legend/axis mapping definitions
            private Dictionary<int, ReportDefinition.Axes> PositionMapping;

            // truncation flags
            private bool HasColumns, HasRows, HasPages, HasSections;

            // Tooltip data store
            private double?[][] m_TooltipValues;

            // Store positions in xyzpoints, points and series
            internal const int StorePositionY = 0;
            internal const int StorePositionX = 1;
            internal const int StorePositionZ = 2;

            #region Abstract and Virtual methods
            //Create a new Y series
            protected abstract void StoreColumnMember(int DimensionIndex, string Caption);

            /// <summary>
            /// Receives a cell value when its store position is below m_xyzValueCount; the point is
            /// the category position.
            /// </summary>
            protected abstract void StoreValue(int xyz, int point, double? Value);

            /// <summary>
            /// Called whenever OnCell starts a new series, after the previous one has been flushed.
            /// </summary>
            protected abstract void ResetValues();

            /// <summary>
            /// The length of this array is the number of value positions treated as chart values.
            /// </summary>
            internal abstract int[] GetStoreValuePositions();

            /// <summary>
            /// Passed as the x values when the buffered series is flushed.
            /// </summary>
            protected abstract System.Collections.IEnumerable XValues { get; }

            protected abstract IYSmallMultipleSeries CreateNewSeries(string seriesName, int SeriesRow, int areaPage, int areaSection,
                bool isDummySeries);

            protected abstract void GetBlankSeriesData(out System.Collections.IEnumerable xValues, out double?[] yValues);

            protected abstract void GetEmptySeriesData(out System.Collections.IEnumerable xValues, out double?[] yValues);
            #endregion

            internal bool FoundY2Series { get; private set; }

            /// <summary>
            /// Becomes true in OnAxes when any axis member falls outside its paging window;
            /// OnBeforeAxes resets it.
            /// </summary>
            internal bool TruncatedDueToPaging { get; private set; }

            protected DataEngine DataEngine { get; set; }

            protected Workbook Book { get; set; }

            protected SmallMultipleChart SmallMultipleChart { get; set; }

            protected Chart Chart => SmallMultipleChart.Chart;

            protected List<Color> SeriesColors => SmallMultipleChart.Template.SeriesColors;

            protected List<Color> SeriesColors2 { get; private set; }

            internal ValueQueryReader(DataEngine de, Workbook book, SmallMultipleChart chart, Dictionary<int, ReportDefinition.Axes> positionMapping, ChartBuilder chartBuilder)
            {
                DataEngine = de;
                Book = book;
                SmallMultipleChart = chart;
                PositionMapping = positionMapping;
                _chartBuilder = chartBuilder;

                // Hierarchy metadata is only loaded for cube sources, where GetSliceHighlights
                // needs it to map hierarchy unique names to captions.
                if (chart.DataSourceType == DataSourceTypes.Cube)
                {
                    HierMetadata = DataEngine.GetHierarchies(chart.Report.Connection);
                }

                // Builds a lighter copy of each template series colour, in the same index order as
                // SeriesColors.
                SeriesColors2 = new List<Color>(SeriesColors.Count);
                foreach (Color c in SeriesColors)
                {
                    SeriesColors2.Add(ColorGenerator.LightLight(c));
                }
            }

            /// <summary>
            /// These hold the coordinates of the last stored cell, and -1 means nothing is buffered
            /// yet. CreateSeries() does nothing while LastSeries is -1.
            /// </summary>
            private int LastPoint = -1;

            private int LastSeries = -1;

            private int LastChartAreaPage = -1;

            private int LastChartAreaSection = -1;

            public override bool ReadAxesInfo => true;

            /// <summary>
            /// Resets the retrieved members and pre-creates five per-axis lists, so lookups such as
            /// RetrievedMembers[1] and [3] work even when the query returns fewer axes.
            /// </summary>
            public override void OnBeforeAxesInfo()
            {
                SmallMultipleChart.RetrievedMembers = new RetrievedMembersList();
                SmallMultipleChart.QueryColumns = new List<RowsetColumn>();

                m_HasValueAxis = SmallMultipleChart.HasMultipleValues;

                m_xyzValueCount = GetXYZValueCount();
                for (int i = 0; i < 5; i++)
                {
                    SmallMultipleChart.RetrievedMembers.Add(new List<MemberInfoList>());
                }
            }

            /// <summary>
            /// Each call adds one named member list to its chart axis. OnAxes later indexes these
            /// lists by DimensionIndex, so calls for an axis must arrive in dimension order.
            /// </summary>
            public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
            {
                if (m_HasValueAxis)
                {
                    // The value axis is not stored as a chart axis; its name is only recorded on
                    // the XYZ and tooltip member lists.
                    if (Axis == 0)
                    {
                        SmallMultipleChart.RetrievedMembers.XYZMembers.UniqueName = UniqueName;
                        SmallMultipleChart.RetrievedMembers.TooltipMembers.UniqueName = UniqueName;
                        return;
                    }
                    else
                    {
                        // Shifts the remaining query axes down so that query axis 1 becomes chart
                        // axis 0 (categories).
                        Axis--;
                    }
                }

                // Grows the list when the query has more axes than were pre-created.
                while (SmallMultipleChart.RetrievedMembers.Count <= Axis)
                {
                    SmallMultipleChart.RetrievedMembers.Add(new List<MemberInfoList>());
                }

                SmallMultipleChart.RetrievedMembers[Axis].Add(new MemberInfoList(UniqueName));
            }

            public override bool ReadAxes => true;

            /// <summary>
            /// Clears every name list, truncation flag and chart collection from a previous run. It
            /// also creates the layout builder and sizes the per-axis arrays from its axis count.
            /// </summary>
            public override void OnBeforeAxes()
            {
                SmallMultipleChart.CategoryNames = new List<string>();
                SmallMultipleChart.SeriesNames = new List<string>();
                SmallMultipleChart.ChartAreaColumnNames = new List<string>();
                SmallMultipleChart.ChartAreaRowNames = new List<string>();
                HasColumns = HasRows = HasPages = HasSections = false;

                m_HasSeries = SmallMultipleChart.AxisDefined(SmallMultipleChart.SeriesAxis);
                m_ObjBuilder = CreateObjectBuilder();
                m_AxisSizes = new int[m_ObjBuilder.GetAxisCount()];
                m_PagingsByAxis = new Paging[m_ObjBuilder.GetAxisCount()];
                for (int i = 0; i < m_PagingsByAxis.Length; i++)
                {
                    m_PagingsByAxis[i] = m_ObjBuilder.GetPagingFromAxis(i);
                }
                m_PagePaging = m_ObjBuilder.GetPagingFromAxis(Axes.Columns);
                m_SectionPaging = m_ObjBuilder.GetPagingFromAxis(Axes.Rows);

                Chart.Titles.Clear();
                Chart.Legends.Clear();
                Chart.ChartAreas.Clear();
                Chart.Series.Clear();
                ChartAreasWithSeries = new List<string>();
                FoundY2Series = false;
                TruncatedDueToPaging = false;
            }

            /// <summary>
            /// Handles one member of one dimension at one position on a query axis. A
            /// DimensionIndex 0 call starts a new tuple, and later dimensions extend it.
            /// </summary>
            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                // The position is read before a DimensionIndex 0 call increments the count, so
                // after all calls m_AxisSizes holds the number of tuples on each axis.
                int axisPositionIndex = m_AxisSizes[Axis];
                if (DimensionIndex == 0)
                {
                    m_AxisSizes[Axis]++;
                }

                // With a value axis, query axis 0 maps to chart axis -1, which the switch treats
                // as the value axis (no name list).
                int chartAxis = m_HasValueAxis ? Axis - 1 : Axis;
                bool pagingEnables = CheckPaging(axisPositionIndex, m_PagingsByAxis[Axis]);

                List<string> targetList;
                if (pagingEnables)
                {
                    // Chart axes 0 to 3 are categories, series, chart-area columns and chart-area
                    // rows; their Has flags are set only when at least one member lies inside the
                    // paging window. Any other axis throws.
                    switch (chartAxis)
                    {
                        case 0:
                            HasColumns = true;
                            targetList = SmallMultipleChart.CategoryNames;
                            StoreColumnMember(DimensionIndex, Caption);
                            break;

                        case 1:
                            HasRows = true;
                            targetList = SmallMultipleChart.SeriesNames;
                            break;

                        case 2:
                            HasPages = true;
                            targetList = SmallMultipleChart.ChartAreaColumnNames;
                            break;

                        case 3:
                            HasSections = true;
                            targetList = SmallMultipleChart.ChartAreaRowNames;
                            break;

                        case -1:
                            targetList = null;
                            break;

                        default:
                            throw new ArgumentException();
                    }
                }
                else
                {
                    // A member outside the window marks the result truncated and is forced onto
                    // axis -1, so it goes into no per-axis list and its caption is not recorded.
                    TruncatedDueToPaging = true;
                    chartAxis = -1;
                    targetList = null;
                }

                // An alias replaces the caption both in the stored member info and in the name
                // lists.
                if (SmallMultipleChart.MemberAliases.TryGetValue(UniqueName, out string alias))
                {
                    Caption = alias;
                }

                MemberInfo memberInfo = new MemberInfo(UniqueName, Caption, LevelNumber, DisplayInfo, Properties);
                if (chartAxis == -1)
                {
                    // Positions below m_xyzValueCount go to the XYZ members whatever the paging
                    // says; later positions become tooltip members only when inside the window.
                    if (axisPositionIndex < m_xyzValueCount)
                    {
                        SmallMultipleChart.RetrievedMembers.XYZMembers.Add(memberInfo);
                    }
                    else if (pagingEnables)
                    {
                        SmallMultipleChart.RetrievedMembers.TooltipMembers.Add(memberInfo);
                    }
                }
                else
                {
                    SmallMultipleChart.RetrievedMembers[chartAxis][DimensionIndex].Add(memberInfo);
                }

                if (targetList != null)
                {
                    // The first dimension adds a new name and later dimensions are appended to it.
                    // For example, members "Bikes" then "East" give the name "Bikes, East".
                    if (DimensionIndex == 0)
                    {
                        targetList.Add(Caption);
                    }
                    else
                    {
                        targetList[targetList.Count - 1] += ", " + Caption;
                    }
                }
            }

            /// <summary>
            /// Passes everything when paging is null or disabled; otherwise it passes the half-open
            /// window from Position up to Position plus PageSize. For example, Position 10 and
            /// PageSize 5 pass indexes 10 to 14. PageSize must have a value when paging is enabled,
            /// or reading Value throws.
            /// </summary>
            private static bool CheckPaging(int Index, ReportDefinition.Paging paging)
            {
#pragma warning disable CA1508
                return (paging == null) || (!paging.Enabled) || (Index >= paging.Position && Index < paging.Position + paging.PageSize.Value);
#pragma warning restore CA1508
            }

            /// <summary>
            /// Runs once all axis members are known. Member placement and grid sizing must come
            /// before custom chart areas and autosizing. Tuples and highlights must precede legend
            /// colours, which read both maps.
            /// </summary>
            public override void OnAfterAxes()
            {
                m_ObjBuilder.MoveMembersFromReportToChartPositions();
                m_ObjBuilder.UpdateGridSize(false);

                CustomChartAreaBuilder cb = new CustomChartAreaBuilder(SmallMultipleChart, m_ObjBuilder);
                cb.UpdateCustomChartAreas();

                m_ObjBuilder.AutoSize();
                GetCustomisedTuples();
                GetSliceHighlights();
                GetRetrievedLegendColors();
                bool[] hasAxis = new bool[] { HasColumns, HasRows, HasPages, HasSections };
                // Total sizes are computed before CreateObjects, so OnCell can still decode cells
                // even when object creation fails and the method returns early.
                m_TotalSizes = GetTotalSizes(m_AxisSizes);

                m_ObjBuilder.HasAxis = hasAxis;
                if (!m_ObjBuilder.CreateObjects(out List<Title> headings, out List<ChartArea> chartAreas, out Legend legend, out List<ChartObjectBuilder.SeriesDefinition> series))
                {
                    return;
                }

                _chartBuilder.CopySettings(Chart, SmallMultipleChart.Template, chartAreas);
            }

            /// <summary>
            /// Picks one legend colour per series position, or a single colour when the series axis
            /// has no dimensions. A customised tuple's template colour wins first, then a non-empty
            /// slice highlight back colour, and otherwise the template colour at the builder's
            /// colour index.
            /// </summary>
            private void GetRetrievedLegendColors()
            {
                List<MemberInfoList> ml = SmallMultipleChart.RetrievedMembers[1];

                //Stored values
                SmallMultipleChart.RetrievedLegendColors = new Color[(ml.Count == 0) ? 1 : ml[0].Count];

                for (int x = 0; x < SmallMultipleChart.RetrievedLegendColors.Length; x++)
                {
                    int colourIdx = m_ObjBuilder.GetSeriesColorIndex(x);
                    Color color = SeriesColors[colourIdx];
                    bool colorAssigned = false;

                    //Check if there is a new tuple for this series.

                    if (CustomTuplesBySeries.TryGetValue(x, out CustomisedTuple ct))
                    {
                        if (ct != null)
                        {
                            if (ct.SeriesTemplate?.Color is Color value)
                            {
                                color = value;
                                colorAssigned = true;
                            }
                        }
                    }

                    if (!colorAssigned)
                    {
                        if (SliceHighlightsBySeries.TryGetValue(x, out GridSliceHighlight highlight))
                        {
                            if (highlight.DataFormat != null)
                            {
                                if (highlight.DataFormat.BackColor != Color.Empty)
                                {
                                    color = highlight.DataFormat.BackColor;
                                    colorAssigned = true;
                                }
                            }
                        }
                    }

                    SmallMultipleChart.RetrievedLegendColors[x] = color;
                }
            }

            /// <summary>
            /// Chooses the layout from which chart-area axes are defined: both gives
            /// page-and-section; only the column axis gives wrapped or horizontal depending on
            /// wrapping; only the row axis gives vertical; neither gives a single area.
            /// </summary>
            internal ChartObjectBuilder CreateObjectBuilder()
            {
                bool pagesDefined = SmallMultipleChart.AxisDefined(SmallMultipleChart.ChartAreaColumnAxis);
                bool rowsDefined = SmallMultipleChart.AxisDefined(SmallMultipleChart.ChartAreaRowAxis);

                ChartObjectBuilder result;
                if (pagesDefined || rowsDefined)
                {
                    if (pagesDefined && rowsDefined)
                    {
                        result = new PageAndSectionChartObjectBuilder(SmallMultipleChart);
                    }
                    else if (pagesDefined)
                    {
                        if (SmallMultipleChart.IsWrappingOn)
                        {
                            result = new WrapPageChartObjectBuilder(SmallMultipleChart);
                        }
                        else
                        {
                            result = new HorizontalChartObjectBuilder(SmallMultipleChart);
                        }
                    }
                    else
                    {
                        result = new VerticalChartObjectBuilder(SmallMultipleChart);
                    }
                }
                else
                {
                    result = new SingleAreaChartObjectBuilder(SmallMultipleChart);
                }

                return result;
            }

            /// <summary>
            /// Returns null when the chart position has no report-axis mapping.
            /// </summary>
            protected ReportDefinition.Axes? GetReportAxis(int i)
            {
                if (!PositionMapping.TryGetValue(i, out ReportDefinition.Axes axis))
                {
                    return null;
                }
                else
                {
                    return axis;
                }
            }

            /// <summary>
            /// Sorts the dimension unique names so that comparing them with a tuple's sorted
            /// dimensionality does not depend on order; it returns null when the position is
            /// unmapped.
            /// </summary>
            private List<string> GetSortedDims(int position)
            {
                ReportDefinition.Axes? reportAxis = GetReportAxis(position);
                if (!reportAxis.HasValue)
                {
                    return null;
                }

                return SmallMultipleChart.Report.Axes[reportAxis.Value].Dimensions.OrderBy(dim => dim.UniqueName).Select(dim => dim.UniqueName).ToList();
            }

            /// <summary>
            /// Always creates both maps, so later lookups work even when there are no customised
            /// tuples. Only series-type tuples are considered.
            /// </summary>
            private void GetCustomisedTuples()
            {
                CustomTuplesBySeries = new Dictionary<int, CustomisedTuple>();
                CustomTuplesByRow = new Dictionary<int, CustomisedTuple>();

                if (SmallMultipleChart.CustomisedTuples.Count == 0)
                {
                    return;
                }

                List<MemberInfoList> seriesMembers = SmallMultipleChart.RetrievedMembers[1];
                List<MemberInfoList> rows = SmallMultipleChart.RetrievedMembers[3];

                //Get the dimensions of the series and the dimensions of the tuple in a sorted order.
                List<string> seriesDims;
                List<string> rowDims;
                // Cube sources compare report-axis dimensions, and row matching is possible only
                // there. Other sources use the series axis hierarchies and leave rowDims null.
                if (SmallMultipleChart.DataSourceType == DataSourceTypes.Cube)
                {
                    seriesDims = GetSortedDims(1);
                    rowDims = GetSortedDims(3);
                }
                else
                {
                    rowDims = null;
                    seriesDims = null;
                    if (SmallMultipleChart.AxisDefined(SmallMultipleChart.SeriesAxis) && SmallMultipleChart.SeriesAxis.Hierarchies.Count > 0)
                    {
                        seriesDims = SmallMultipleChart.SeriesAxis.Hierarchies.ToList();
                    }
                }

                foreach (CustomisedTuple ct in SmallMultipleChart.CustomisedTuples.Where(ct => ct.Type == CustomisedTuple.Types.Series))
                {
                    List<string> tupleDims;
                    if (SmallMultipleChart.DataSourceType == DataSourceTypes.Cube)
                    {
                        tupleDims = ct.Tuple.Dimensionality.OrderBy(dim => dim).ToList();
                    }
                    else
                    {
                        // For non-cube sources the tuple's dimensions are taken to be the series
                        // dimensions, so every series-type tuple is tested against the series
                        // members once the series axis has hierarchies.
                        tupleDims = seriesDims;
                    }

                    Dictionary<int, CustomisedTuple> dictToLoad = null;
                    List<MemberInfoList> toTestAgainst = null;
                    if ((seriesDims != null) && IList.Equals(seriesDims, tupleDims))
                    {
                        dictToLoad = CustomTuplesBySeries;
                        toTestAgainst = seriesMembers;
                    }
                    else if ((rowDims != null) && IList.Equals(rowDims, tupleDims))
                    {
                        dictToLoad = CustomTuplesByRow;
                        toTestAgainst = rows;
                    }

                    if (dictToLoad != null)
                    {
                        // For each axis position, builds the member tuple from every dimension's
                        // member at that position, sorts it, and compares it with each sorted
                        // tuple of the customised tuple. A later matching customised tuple
                        // overwrites an earlier one at the same position.
                        for (int x = 0; x < toTestAgainst[0].Count; x++)
                        {
                            string[] mems = new string[toTestAgainst.Count];
                            for (int y = 0; y < toTestAgainst.Count; y++)
                            {
                                mems[y] = toTestAgainst[y][x].UniqueName;
                            }
                            Array.Sort(mems);
                            foreach (string[] tuple in ct.Tuple.GetTuples())
                            {
                                Array.Sort(tuple);
                                if (IList.Equals(mems, tuple))
                                {
                                    dictToLoad[x] = ct;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Always creates the map, and returns early when the workbook has no slice highlights
            /// or the series axis has no dimensions.
            /// </summary>
            private void GetSliceHighlights()
            {
                SliceHighlightsBySeries = new Dictionary<int, GridSliceHighlight>();

                if (Book.GridFormats.GridSliceHighlights.Count == 0 || SmallMultipleChart.RetrievedMembers[1].Count == 0)
                {
                    return;
                }

                List<MemberInfoList> seriesMembers = SmallMultipleChart.RetrievedMembers[1];

                //Get the full set of hierarchies in the formatting order
                string[] hierUns = seriesMembers.Select(h => h.UniqueName).ToArray();
                // Hierarchy captions exist only for cube sources. First throws when a series
                // hierarchy is missing from the metadata.
                string[] hierCaps = SmallMultipleChart.DataSourceType == DataSourceTypes.Cube ? hierUns.Select(h => HierMetadata.First(m => m["HIERARCHY_UNIQUE_NAME"] == h)["HIERARCHY_CAPTION"]).ToArray() : null;

                // For each series position, collects the member unique names and captions across
                // all series dimensions and keeps the best-matching highlight, if any.
                for (int x = 0; x < seriesMembers[0].Count; x++)
                {
                    string[] memUNs = new string[seriesMembers.Count];
                    string[] memCaps = new string[seriesMembers.Count];
                    for (int y = 0; y < seriesMembers.Count; y++)
                    {
                        memUNs[y] = seriesMembers[y][x].UniqueName;
                        memCaps[y] = seriesMembers[y][x].Caption;
                    }

                    //Find the best match slice highlight.
                    GridSliceHighlight highlight = FindBestSliceHighlight(hierUns, hierCaps, memUNs, memCaps);
                    if (highlight != null)
                    {
                        SliceHighlightsBySeries.Add(x, highlight);
                    }
                }
            }

            /// <summary>
            /// Highlights registered under the chart's own caption take priority; otherwise it
            /// falls back to the shared "SmallMultiples" name.
            /// </summary>
            private GridSliceHighlight FindBestSliceHighlight(string[] hierUns, string[] hierCaps, string[] memUNs, string[] memCaps)
            {
                // Check SMC-name-specific formats.
                if (!SmallMultipleChart.Caption.IsNullOrEmpty())
                {
                    GridSliceHighlight highlight = FindBestSliceHighlight(SmallMultipleChart.Caption, hierUns, hierCaps, memUNs, memCaps);
                    if (highlight != null)
                    {
                        return highlight;
                    }
                }

                return FindBestSliceHighlight("SmallMultiples", hierUns, hierCaps, memUNs, memCaps);
            }

            /// <summary>
            /// Tries four key combinations in order and returns the first hit. Unique names come
            /// first with member unique names, then with member captions; then hierarchy captions
            /// with member unique names, then with member captions. The last two run only when
            /// hierarchy captions exist.
            /// </summary>
            private GridSliceHighlight FindBestSliceHighlight(string name, string[] hierUns, string[] hierCaps, string[] memUNs, string[] memCaps)
            {
                //Find by unique names.
                GridSliceHighlight highlight = Book.GridFormats.GetSliceHighlight(name, hierUns, memUNs);
                if (highlight != null)
                {
                    return highlight;
                }

                //Find by captions.
                highlight = Book.GridFormats.GetSliceHighlight(name, hierUns, memCaps);
                if (highlight != null)
                {
                    return highlight;
                }

                if (hierCaps != null)
                {
                    //Find by hier caption and member unique name
                    highlight = Book.GridFormats.GetSliceHighlight(name, hierCaps, memUNs);
                    if (highlight != null)
                    {
                        return highlight;
                    }

                    //Find by captions.
                    highlight = Book.GridFormats.GetSliceHighlight(name, hierCaps, memCaps);
                    if (highlight != null)
                    {
                        return highlight;
                    }
                }

                return null;
            }

            public override bool ReadCellData => true;

            /// <summary>
            /// Decodes the flat cell index into per-axis positions and then into store position,
            /// category point, series, page and section.
            /// </summary>
            public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
            {
                int[] Coordinates = GetCoordinatesFromTotalSizes(m_TotalSizes, CellIndex);
                GetCellCoordinates(Coordinates, out int storePosition, out int point, out int series, out int pagePosition, out int sectionPosition);

                // Any change of page, section or series flushes the buffered series using the
                // previous cell's coordinates, then clears the buffers.
                if (pagePosition != LastChartAreaPage
                    || sectionPosition != LastChartAreaSection
                    || series != LastSeries)
                {
                    // new series
                    CreateSeries();
                    ResetValues();
                    ResetTooltips();
                    LastPoint = -1;
                    LastSeries = -1;
                }

                // Cells outside the page or section window are not stored and leave the Last*
                // coordinates untouched.
                if (CheckPaging(pagePosition, m_PagePaging) && CheckPaging(sectionPosition, m_SectionPaging))
                {
                    // Without a value axis the store position is -1, which is below
                    // m_xyzValueCount, so the value goes to StoreValue. With m_xyzValueCount 2,
                    // store position 3 goes to tooltip slot 1.
                    if (storePosition < m_xyzValueCount)
                    {
                        StoreValue(storePosition, point, Value);
                    }
                    else
                    {
                        StoreTooltip(storePosition - m_xyzValueCount, point, Value);
                    }
                    LastPoint = point;
                    LastSeries = series;
                    LastChartAreaPage = pagePosition;
                    LastChartAreaSection = sectionPosition;
                }
            }

            /// <summary>
            /// The positions are ordered [value, category, series, ...] when there is a value axis,
            /// and [category, series, ...] otherwise. Without a value axis xyzIndex is -1.
            /// </summary>
            internal void GetCellCoordinates(int[] positions, out int xyzIndex, out int category, out int series, out int chartareapage, out int chartareasection)
            {
                int nextPos = -1;

                int categoryPos = 0;
                int seriesPos = 1;

                if (m_HasValueAxis)
                {
                    nextPos++;
                    categoryPos++;
                    seriesPos++;
                }

                xyzIndex = nextPos == -1 ? -1 : positions[nextPos];
                category = positions[categoryPos];
                series = m_HasSeries ? positions[seriesPos] : 0;
                // The layout builder decides which positions give the chart-area page and section.
                m_ObjBuilder.GetChartAreaCoordinates(positions, out chartareapage, out chartareasection);
            }

            #region Tooltips
            /// <summary>
            /// Allocates one slot per category, sized by m_YValues, only when tooltip members
            /// exist; each category's inner array is created on first use in StoreTooltip.
            /// </summary>
            protected void ResetTooltips()
            {
                if (SmallMultipleChart.RetrievedMembers.TooltipMembers.Count > 0)
                {
                    m_TooltipValues = new double?[m_YValues.Length][];
                }
            }

            /// <summary>
            /// The category must be below the m_YValues length used in the last reset, and ttIdx
            /// must be below the tooltip member count.
            /// </summary>
            protected void StoreTooltip(int ttIdx, int category, double? value)
            {
                double?[] inner = m_TooltipValues[category];
                if (inner == null)
                {
                    inner = new double?[SmallMultipleChart.RetrievedMembers.TooltipMembers.Count];
                    m_TooltipValues[category] = inner;
                }
                inner[ttIdx] = value;
            }
            #endregion

            protected int GetXYZValueCount()
            {
                return GetStoreValuePositions().Length;
            }

            /// <summary>
            /// Flushes the buffered values as a visible, non-dummy series at the last stored
            /// coordinates with the legend name "Hidden". It does nothing before the first stored
            /// cell or when no y values are buffered.
            /// </summary>
            private void CreateSeries()
            {
                if (LastSeries > -1 && m_YValues != null)
                {
                    CreateSeries(LastSeries, LastChartAreaPage, LastChartAreaSection, "Hidden", XValues, m_YValues, true, false);
                }
            }

            protected void CreateSeries(int SeriesIndex, string chartAreaName, string legendName, System.Collections.IEnumerable XValues, double?[] YValues, bool Visible, bool IsDummySeries)
            {
                // Recovers the page and section from the chart-area name, then builds the series
                // the same way as the coordinate overload.
                SmallMultipleChart.ParseChartAreaName(chartAreaName, out int areaPage, out int areaSection);
                CreateSeries(SeriesIndex, areaPage, areaSection, legendName, XValues, YValues, Visible, IsDummySeries);
            }

            protected void CreateSeries(int SeriesIndex, int areaPage, int areaSection, string legendName, System.Collections.IEnumerable XValues, double?[] YValues, bool Visible, bool IsDummySeries)
            {
                // Passes -1 as the final argument of the full overload.
                CreateSeries(SeriesIndex, areaPage, areaSection, legendName, XValues, YValues, Visible, IsDummySeries, -1);
            }
        }
    }
}
