/*
 * Turns query results into chart series for a small-multiple chart and fits trendlines to those
 * series. The abstract ValueQueryReader receives cells and calls StoreValue for each value
 * position that GetStoreValuePositions lists. Its subclasses differ in how many coordinates they
 * keep and which series kind they create: Y, YZ, XY or XYZ. After the cells, OnAfterCells builds
 * the series, then adds hidden dummy series so that chart areas line up when wrapped. ClusterData
 * copies the non-null coordinates of each point into ClusterValues. TrendlineCalculator writes
 * series values into a scratch worksheet, runs LINEST on them and reads the coefficients back, or
 * computes moving averages directly in code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Extensions;
using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.SmallMultipleChart;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Access;
using TalmeVio.Data.Client;
using TalmeVio.Core;
using static TalmeVio.Model.Borders;
using System.Drawing;
using System.Web;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder : ChartBuilder
    {
        protected abstract partial class ValueQueryReader : QueryReaderHandler
        {
            /// <summary>
            /// Builds one series for the chart area at (areaPage, areaSection) and adds it to
            /// Chart.Series. The series is appended when InsertAt is -1, and inserted at that index
            /// otherwise. Formatting is applied in rising priority: the axis series template, then
            /// the row customisation, then the tuple customisation. A slice highlight applies only
            /// when neither customisation was found. Hidden dummy series skip all of this and are
            /// made transparent instead.
            /// </summary>
            protected void CreateSeries(int SeriesIndex, int areaPage, int areaSection, string legendName, IEnumerable XValues, double?[] YValues, bool Visible, bool IsDummySeries, int InsertAt)
            {
                string chartAreaName = SmallMultipleChart.GetChartAreaName(areaPage, areaSection);
                string seriesName = SmallMultipleChart.GetSeriesName(areaPage, areaSection, SeriesIndex);

                // ChartAreasWithSeries records every area that receives a series, dummy or not.
                // AddSeriesToBlankChartAreas relies on it to find areas that are still empty.
                if (!ChartAreasWithSeries.Contains(chartAreaName))
                {
                    ChartAreasWithSeries.Add(chartAreaName);
                }

                // The subclass override decides the concrete series kind, so Z or X data is
                // attached here before the points are bound.
                IYSmallMultipleSeries resultSeries = CreateNewSeries(seriesName, SeriesIndex, areaPage, areaSection, IsDummySeries);
                resultSeries.YValues = YValues;
                resultSeries.TooltipValues = m_TooltipValues;
                resultSeries.Series.XAxisType = SmallMultipleChartBuilder.GetXAxisType(SmallMultipleChart);
                resultSeries.Series.Legend = legendName;
                resultSeries.Series.ChartArea = chartAreaName;

                //The Series points need to be bound in here, since the XValues won't be the same for other ones...

                //Points won't be bound until here - and we want to alter the points - so pull them into a variable here...
                double[] yDataPoints = ChartBuilder.TransformNullsAndErrors(resultSeries.YValues, SmallMultipleChart.BlankValueHandling);
                // Points are bound to the transformed values, where nulls and errors are replaced
                // according to BlankValueHandling. The raw nullable YValues stay on the series for
                // ClusterData and the Z checks.
                resultSeries.Series.Points.DataBindXY(XValues, new IEnumerable[] { yDataPoints });
                resultSeries.BindableYValues = yDataPoints;

                resultSeries.SeriesType = IsDummySeries ? SeriesTypes.Dummy : SeriesTypes.Data;
                CustomisedTuple customisedTuple = null;
                CustomisedTuple rowTuple = null;
                // The secondary axis template is chosen only when a customised tuple exists for
                // this series index and its Axis is Secondary. In every other case, including a
                // null tuple, the primary axis template is used.
                SeriesTemplate preferredSeriesTemplate = (CustomTuplesBySeries.TryGetValue(SeriesIndex, out customisedTuple) && customisedTuple != null && customisedTuple.Axis == AxisType.Secondary ? SmallMultipleChart.Template.ChartArea.AxisY2.SeriesTemplate : SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate);
                // Row customisation is keyed by areaSection, not by series index. So every series
                // in the same section shares the same row tuple.
                CustomTuplesByRow.TryGetValue(areaSection, out rowTuple);

                if (Visible)
                {
                    // Use the correct colors basedon which series this is

                    int colorIndex = m_ObjBuilder.GetSeriesColorIndex(SeriesIndex);

                    Color color = SeriesColors[colorIndex];
                    Color color2 = SeriesColors2[colorIndex];


                    _chartBuilder.CopySettings(preferredSeriesTemplate, resultSeries.Series, color, color2, SmallMultipleChart.EnableFastChartTypes);

                    // If user wants to customise the appearance / Axis selection of the series, SmallMultipleChart Template settings are
                    // lowest priority, however, highlight customisation supersedes these.

                    bool customisedFormatFound = false;
                    // XY charts are treated like bar charts here. Neither can move a series to the
                    // secondary axis, and the flag is passed on to the customisation copy.
                    bool chartIsBarChart = SmallMultipleChart.IsXYChart || Chart.IsSeriesBar(SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.Type);
                    // - Apply the customisation for the Row ( this will be overridden by any applicable tuple customisation )
                    if (rowTuple != null && rowTuple.SeriesTemplate != null && !rowTuple.SeriesTemplate.IsEmpty)
                    {
                        _chartBuilder.CopySettings(SmallMultipleChart.Template, rowTuple.SeriesTemplate, resultSeries.Series, chartIsBarChart);
                        customisedFormatFound = true;
                    }

                    // The tuple customisation runs after the row customisation, so its settings
                    // overwrite the row's settings wherever both set them.
                    if (customisedTuple != null)
                    {
                        // Set axis to Secondary if defined by a tuple
                        //SeriesFormat setting won't apply to Bar charts / XY charts.
                        if (!chartIsBarChart && customisedTuple.Axis == AxisType.Secondary)
                        {
                            resultSeries.Series.YAxisType = AxisType.Secondary;
                            // FoundY2Series lets the builder know that at least one series needs a
                            // secondary Y axis.
                            this.FoundY2Series = true;
                        }

                        if (customisedTuple.SeriesTemplate != null && !customisedTuple.SeriesTemplate.IsEmpty)
                        {
                            _chartBuilder.CopySettings(SmallMultipleChart.Template, customisedTuple.SeriesTemplate, resultSeries.Series, chartIsBarChart);
                            customisedFormatFound = true;
                        }
                    }

                    GridSliceHighlight highlight;
                    // The highlight format only applies when no row or tuple template was applied.
                    // So any explicit customisation hides the highlight for this series.
                    if (!customisedFormatFound && SliceHighlightsBySeries.TryGetValue(SeriesIndex, out highlight) && highlight.DataFormat != null)
                    {
                        _chartBuilder.CopySettings(highlight.DataFormat, resultSeries.Series);
                        customisedFormatFound = true;
                    }

                    // Calculate chartarea min / max if this is a z series
                    if (!IsDummySeries)
                    {
                        if (resultSeries is IZSmallMultipleSeries)
                        {
                            IZSmallMultipleSeries zSeries = (IZSmallMultipleSeries)resultSeries;
                            // The area info is looked up by the Point(page, section) key and
                            // widened in place. Example: the area holds Z 2..8 and this series has
                            // 1..5, so the area becomes 1..8.
                            var chartAreaInfo = SmallMultipleChart.ChartAreaInfos[new Point(areaPage, areaSection)];
                            chartAreaInfo.ZMinimum = Math.Min(chartAreaInfo.ZMinimum, zSeries.ZMinimum);
                            chartAreaInfo.ZMaximum = Math.Max(chartAreaInfo.ZMaximum, zSeries.ZMaximum);
                        }
                    }
                }
                else
                {
                    var added = resultSeries.Series;

                    // Invisible series, strip out lines / markers / etc. [Invisible used by animation charts]
                    added.MarkerColor = added.BorderColor = added.Color = Color.Transparent;
                    added.MarkerStyle = MarkerStyle.None;
                    added.BorderDashStyle = BorderStyles.None;
                    // The chart type still follows the template even though the series is hidden.
                    // This keeps it grouped with the visible series, which matters for clustered
                    // column spacing.
                    added.ChartType = preferredSeriesTemplate.Type;
                }

                if (InsertAt == -1)
                    Chart.Series.Add(resultSeries.Series);
                else
                    Chart.Series.Insert(InsertAt, resultSeries.Series);
            }

            /// <summary>
            /// Text and error cells carry nothing this reader stores, so both overloads do nothing.
            /// </summary>
            public override void OnCell(int CellIndex, string Text,
                                        OrderedDictionary<string, string> Properties)
            {

            }

            public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription,
                                        OrderedDictionary<string, string> Properties)
            {
            }

            /// <summary>
            /// Finishes a query. It builds the data series from the stored values, then pads with
            /// hidden dummy series. A chart with no chart areas gets no series at all.
            /// </summary>
            public override void OnAfterCells()
            {
                // If we don't have charts, we had no data.... This code below plots an 'empty' chart just
                // for sake of layout, if a tuple means no data is found ( e.g this is multiple chart, but one century selection is empty4.
                // If we haven't retrieved any data for this cell, we MUST have a no data slicer - create a dummy series
                // for this chartarea
                if (Chart.ChartAreas.Count == 0)
                    return;

                CreateSeries();

                //These two methods cause different series in chart areas to have the same number of series, IE, from a -> g every series has g series in.
                //Now, both of these functions are required, the first makes sure that within a chart area all the series have the same length of points,
                //so charts like clustered columns have the same number of series within each of their columns.
                //The second makes sure that a chart areas which have no series actually get some dummy series, otherwise the wrapping will break, wrapping assumes that you'll have the same number of series in each chart area.

                AddSeriesToAreasMissingSome();
                AddSeriesToBlankChartAreas();
            }

            /// <summary>
            /// Pads each chart area to the same number of series, using hidden dummies. Example:
            /// maxPointsForSeries is 3 and area (0,0) holds rows 0 and 2. A dummy row 1 is inserted
            /// before row 2.
            /// </summary>
            private void AddSeriesToAreasMissingSome()
            {
                // The target count is the member count of the first entry of RetrievedMembers[1].
                // It falls back to 0 when any level is null or empty, and in that case the method
                // does nothing.
                int maxPointsForSeries = (SmallMultipleChart.RetrievedMembers == null || SmallMultipleChart.RetrievedMembers.Count < 2 || SmallMultipleChart.RetrievedMembers[1] == null || SmallMultipleChart.RetrievedMembers[1].Count < 1 ? 0 : SmallMultipleChart.RetrievedMembers[1][0].Count);

                // Padding only applies to column and bar templates that would have two or more
                // series. Other chart types return without change.
                if (maxPointsForSeries < 2 || (SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.Type != SeriesChartType.Column && SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.Type != SeriesChartType.Bar))
                {
                    return;
                }

                IEnumerable blankXValues;
                double?[] blankYValues;
                GetBlankSeriesData(out blankXValues, out blankYValues);

                int prevPage = -1;
                int prevSection = -1;
                int seriesRow = -1;
                int chartRowsForThisChartArea;

                // The loop walks Chart.Series while inserting into it. Each insertion at index i
                // pushes the current series forward, so i is advanced to keep pointing at it.
                for (int i = 0; i < Chart.Series.Count; i++)
                {
                    IYSmallMultipleSeries series = (IYSmallMultipleSeries)Chart.Series[i];

                    // Dummy series are skipped, so rows are only counted from data series.
                    if (series.SeriesType == SeriesTypes.Data)
                    {
                        int Page, Section, Row;
                        // Page, section and row are taken back from the series name that
                        // GetSeriesName produced in CreateSeries.
                        SmallMultipleChart.ParseSeriesName(series.Series.Name, out Page, out Section, out Row);

                        // When the area changes, the previous area is first topped up to
                        // maxPointsForSeries rows. Then the new area is given dummies for rows 0
                        // to Row-1 if its first data series does not start at row 0.
                        if (prevPage != Page || prevSection != Section)
                        {
                            if (prevPage != -1 && prevSection != -1)
                            {
                                while (seriesRow < maxPointsForSeries - 1)
                                {
                                    seriesRow++;
                                    CreateSeries(seriesRow, prevPage, prevSection, "Hidden", blankXValues, blankYValues, false, true, i);
                                    i++;
                                }
                            }
                            if (Row != 0)
                            {
                                for (chartRowsForThisChartArea = 0; chartRowsForThisChartArea < Row; chartRowsForThisChartArea++)
                                {
                                    CreateSeries(chartRowsForThisChartArea, Page, Section, "Hidden", blankXValues, blankYValues, false, true, i);
                                    i++;
                                }
                            }
                            // seriesRow is reset before it is set to Row below, so leading dummies
                            // never affect the gap check for the next series.
                            seriesRow = -1;
                        }
                        else if (Row > seriesRow + 1)
                        {
                            do
                            {
                                seriesRow++;
                                CreateSeries(seriesRow, Page, Section, "Hidden", blankXValues, blankYValues, false, true, i);
                                i++;
                            } while (Row > seriesRow + 1);
                        }

                        seriesRow = Row;
                        prevPage = Page;
                        prevSection = Section;

                    }
                }

                // The last area visited has no following area change to trigger its top-up, so it
                // is padded here. The dummies are appended, because nothing comes after them.
                if (prevPage != -1 && prevSection != -1)
                {
                    while (seriesRow < maxPointsForSeries - 1)
                    {
                        seriesRow++;
                        CreateSeries(seriesRow, prevPage, prevSection, "Hidden", blankXValues, blankYValues, false, true);
                    }
                }
            }

            /// <summary>
            /// Gives every chart area that still has no series one hidden dummy series. The blank
            /// data is built only once, and only if some area needs it.
            /// </summary>
            private void AddSeriesToBlankChartAreas()
            {
                //This alot simplier, all it needs to do is make sure no chartareas have 0 series in them.
                IEnumerable blankXValues = null;
                double?[] blankYValues = null;

                foreach (ChartArea area in Chart.ChartAreas)
                {
                    if (!(ChartAreasWithSeries.Contains(area.Name)))
                    {
                        if (blankXValues == null)
                            GetBlankSeriesData(out blankXValues, out blankYValues);
                        // This overload is given the area name and series index -1, not a page and
                        // section.
                        CreateSeries(-1, area.Name, "Hidden", blankXValues, blankYValues, false, true);
                    }
                }
            }
        }

        /// <summary>
        /// Reads category charts. The column members become text X categories, and the single value
        /// position becomes Y.
        /// </summary>
        protected class YQueryReader : ValueQueryReader
        {
            /// <summary>
            /// Holds one name per category. Captions from later dimensions are joined onto the
            /// current name.
            /// </summary>
            protected List<String> m_CategoryNames = new List<String>();

            internal YQueryReader(DataEngine de, Workbook book, SmallMultipleChart chart,
                                  Dictionary<int, Axes> positionMapping, ChartBuilder chartBuilder)
                : base(de, book, chart, positionMapping, chartBuilder)
            {
            }

            /// <summary>
            /// A dimension-0 caption starts a new category. Later dimensions add to it with a
            /// comma, so "2020" and then "Q1" gives "2020, Q1". A dimension-0 caption must come
            /// first, because the append indexes the last entry.
            /// </summary>
            protected override void StoreColumnMember(int DimensionIndex, string Caption)
            {

                if (DimensionIndex == 0)
                {
                    m_CategoryNames.Add(Caption);
                }
                else
                {
                    m_CategoryNames[m_CategoryNames.Count - 1] += ", " + Caption;
                }
            }

            /// <summary>
            /// Only position 0, the Y value, is requested from the query.
            /// </summary>
            internal override int[] GetStoreValuePositions()
            {
                return new int[] { 0 };
            }

            protected override void StoreValue(int xyz /*always 0 for YQueryReader*/, int point, double? Value)
            {
                m_YValues[point] = Value;
            }

            /// <summary>
            /// The Y array is sized by the value axis (axis 1) when there is one, and otherwise by
            /// axis 0. Each point index passed to StoreValue must be below that size.
            /// </summary>
            protected override void ResetValues()
            {
                int axisIndex = m_HasValueAxis ? 1 : 0;
                m_YValues = new double?[this.m_AxisSizes[axisIndex]];
            }

            protected override IEnumerable XValues
            {
                get
                {
                    return m_CategoryNames;
                }
            }

            protected override IYSmallMultipleSeries CreateNewSeries(string seriesName, int seriesRow,
                int areaPage, int areaSection, bool isDummySeries)
            {
                return SmallMultipleChart.CreateYSeries(seriesName, seriesRow, areaPage, areaSection);
            }

            /// <summary>
            /// A blank series keeps the real categories with all-null Y values, so dummies line up
            /// with the data series on the same X axis.
            /// </summary>
            protected override void GetBlankSeriesData(out IEnumerable xValues, out double?[] yValues)
            {
                xValues = m_CategoryNames;
                yValues = new double?[m_CategoryNames.Count];
            }

            /// <summary>
            /// An empty series has zero categories and zero values, for use when no categories were
            /// retrieved at all.
            /// </summary>
            protected override void GetEmptySeriesData(out IEnumerable xValues, out double?[] yValues)
            {
                //There are no categories at all
                xValues = new String[0];
                yValues = new double?[0];
            }
        }

        /// <summary>
        /// Adds a Z value per point to the category reader, for bubble-style series. It tracks the
        /// smallest and largest non-null Z seen since the last reset.
        /// </summary>
        protected class YZQueryReader : YQueryReader
        {
            protected double?[] m_ZValues;
            protected double m_MinZValue;
            protected double m_MaxZValue;

            internal YZQueryReader(DataEngine de, Workbook book, SmallMultipleChart chart,
                                   Dictionary<int, Axes> positionMapping, ChartBuilder chartBuilder)
                : base(de, book, chart, positionMapping, chartBuilder)
            {
            }

            /// <summary>
            /// Positions 0 (Y) and 2 (Z) are requested. Position 1, X, is not used because X comes
            /// from the categories.
            /// </summary>
            internal override int[] GetStoreValuePositions()
            {
                return new int[] { 0, 2 };
            }

            protected override void StoreValue(int xyz /*For XYZ chart 0 = y, 1 = x, 2 = z */, int point, double? Value)
            {
                if (xyz == 0)
                {
                    m_YValues[point] = Value;
                }
                else
                {
                    // Null Z values are stored but do not move the running minimum and maximum.
                    m_ZValues[point] = Value;
                    if (Value.HasValue)
                    {
                        m_MinZValue = Math.Min(m_MinZValue, Value.Value);
                        m_MaxZValue = Math.Max(m_MaxZValue, Value.Value);
                    }
                }
            }
            /// <summary>
            /// Unlike the base class, both arrays are always sized by axis 1. The Z range starts
            /// inverted (MaxValue and MinValue), so the first non-null Z sets both ends. If there
            /// is no Z value, the range stays inverted.
            /// </summary>
            protected override void ResetValues()
            {
                m_YValues = new double?[this.m_AxisSizes[1]];
                m_ZValues = new double?[this.m_AxisSizes[1]];
                m_MinZValue = double.MaxValue; m_MaxZValue = double.MinValue;
            }

            protected override IYSmallMultipleSeries CreateNewSeries(string seriesName, int seriesRow,
                                                                   int areaPage, int areaSection, bool isDummySeries)
            {

                // Dummy series get a plain Y series from the base class. Only real series carry Z
                // values and the Z range.
                return isDummySeries ? base.CreateNewSeries(seriesName, seriesRow, areaPage, areaSection, isDummySeries) : SmallMultipleChart.CreateYZSeries(seriesName, seriesRow, areaPage, areaSection, m_ZValues, m_MinZValue, m_MaxZValue);
            }
        }

        /// <summary>
        /// Reads scatter charts, where both X and Y are numeric values stored per point rather than
        /// category captions.
        /// </summary>
        protected class XYQueryReader : ValueQueryReader
        {
            protected double?[] m_XValues;

            internal XYQueryReader(DataEngine de, Workbook book, SmallMultipleChart chart,
                                   Dictionary<int, Axes> positionMapping, ChartBuilder chartBuilder)
                : base(de, book, chart, positionMapping, chartBuilder)
            {
            }

            /// <summary>
            /// Column captions are ignored because the X coordinates come from the numeric values.
            /// </summary>
            protected override void StoreColumnMember(int DimensionIndex, string Caption)
            {
            }

            /// <summary>
            /// Positions 0 (Y) and 1 (X) are requested.
            /// </summary>
            internal override int[] GetStoreValuePositions()
            {
                return new int[] { 0, 1 };
            }

            protected override void StoreValue(int xyz /*For XY chart 0 = y, 1 = x*/, int point, double? Value)
            {
                if (xyz == 0)
                {
                    m_YValues[point] = Value;
                }
                else
                {
                    m_XValues[point] = Value;
                }
            }
            protected override void ResetValues()
            {
                m_XValues = new double?[this.m_AxisSizes[1]];
                m_YValues = new double?[this.m_AxisSizes[1]];
            }

            protected override IEnumerable XValues
            {
                get
                {
                    return m_XValues;
                }
            }

            protected override IYSmallMultipleSeries CreateNewSeries(string seriesName, int seriesRow,
                                                                   int areaPage, int areaSection, bool IsDummySeries)
            {

                return SmallMultipleChart.CreateXYSeries(seriesName, seriesRow, areaPage, areaSection, m_XValues);
            }

            /// <summary>
            /// Blank XY data uses all-null X and Y arrays with one entry per point on axis 1.
            /// </summary>
            protected override void GetBlankSeriesData(out IEnumerable xValues, out double?[] yValues)
            {
                xValues = new double?[this.m_AxisSizes[1]];
                yValues = new double?[this.m_AxisSizes[1]];
            }

            protected override void GetEmptySeriesData(out IEnumerable xValues, out double?[] yValues)
            {
                var xArr = new double?[0];
                var yArr = new double?[0];

                xValues = xArr;
                yValues = yArr;
            }
        }

        /// <summary>
        /// Scatter reader that also keeps a Z value per point and its running range, for
        /// bubble-style XY series.
        /// </summary>
        protected class XYZQueryReader : XYQueryReader
        {
            protected double?[] m_ZValues;
            protected double m_MinZValue;
            protected double m_MaxZValue;

            internal XYZQueryReader(DataEngine de, Workbook book, SmallMultipleChart chart,
                                    Dictionary<int, Axes> positionMapping, ChartBuilder chartBuilder)
                : base(de, book, chart, positionMapping, chartBuilder)
            {
            }

            internal override int[] GetStoreValuePositions()
            {
                // All three positions are requested: Y, X and Z.
                return new int[] { 0, 1, 2 };
            }

            protected override void StoreValue(int xyz /*For XYZ chart 0 = y, 1 = x, 2 = z */, int point, double? Value)
            {
                switch (xyz)
                {
                    case 0:
                        m_YValues[point] = Value;
                        break;
                    case 1:
                        m_XValues[point] = Value;
                        break;
                    case 2:
                        m_ZValues[point] = Value;
                        // Only non-null Z values widen the range, the same as in YZQueryReader.
                        if (Value.HasValue)
                        {
                            m_MinZValue = Math.Min(m_MinZValue, Value.Value);
                            m_MaxZValue = Math.Max(m_MaxZValue, Value.Value);
                        }
                        break;
                }
            }

            /// <summary>
            /// The Z range is reset to an inverted pair, so the first non-null value sets both
            /// ends.
            /// </summary>
            protected override void ResetValues()
            {
                m_XValues = new double?[this.m_AxisSizes[1]];
                m_YValues = new double?[this.m_AxisSizes[1]];
                m_ZValues = new double?[this.m_AxisSizes[1]];
                m_MinZValue = double.MaxValue; m_MaxZValue = double.MinValue;
            }

            protected override IYSmallMultipleSeries CreateNewSeries(string seriesName, int seriesRow,
                                                                   int areaPage, int areaSection, bool IsDummySeries)
            {

                // Dummy series fall back to an XY series without Z data.
                return IsDummySeries ? base.CreateNewSeries(seriesName, seriesRow, areaPage, areaSection, IsDummySeries) : SmallMultipleChart.CreateXYZSeries(seriesName, seriesRow, areaPage, areaSection, m_XValues, m_ZValues, m_MinZValue, m_MaxZValue);

            }
        }

        /// <summary>
        /// Copies each point's chosen coordinates into DataPoint.ClusterValues. The order is X, Y,
        /// Z, keeping only those enabled. By default X is used only for XY charts, Y is always used
        /// and Z is not used.
        /// </summary>
        private class ClusterData
        {
            SmallMultipleChart _chart;
            internal ClusterData(SmallMultipleChart chart)
            {
                _chart = chart;
                UseX = chart.IsXYChart;
                UseY = true;
                UseZ = false;
            }

            public bool UseX { get; set; }
            public bool UseY { get; set; }
            public bool UseZ { get; set; }

            int valueCount = 0;

            /// <summary>
            /// valueCount is worked out on the first AddValues call and then kept. Changes to UseX,
            /// UseY or UseZ after that call do not change the array length.
            /// </summary>
            void Init()
            {
                if (valueCount != 0)
                    return;
                valueCount = 0;
                if (UseX) valueCount++;
                if (UseY) valueCount++;
                if (UseZ) valueCount++;
            }
            /// <summary>
            /// Points missing any enabled coordinate are skipped. Each point that remains gets a
            /// new values array and is added to the caller's list. Example: with X and Y enabled, a
            /// point (x=2, y=null) is left out.
            /// </summary>
            public void AddValues(IYSmallMultipleSeries ser, List<DataPoint> points)
            {
                Init();
                IXYSmallMultipleSeries xyser = UseX ? ser as IXYSmallMultipleSeries : null;
                IYSmallMultipleSeries yser = UseY ? ser as IYSmallMultipleSeries : null;
                IZSmallMultipleSeries zser = UseZ ? ser as IZSmallMultipleSeries : null;

                for (int i = 0; i < ser.Series.Points.Count; i++)
                {
                    if (xyser != null && !xyser.XValues[i].HasValue) continue;
                    if (yser != null && !yser.YValues[i].HasValue) continue;
                    if (zser != null && !zser.ZValues[i].HasValue) continue;

                    DataPoint pt = ser.Series.Points[i];
                    double[] values = new double[valueCount];
                    int j = 0;
                    if (UseX) values[j++] = xyser.XValues[i].Value;
                    if (UseY) values[j++] = yser.YValues[i].Value;
                    if (UseZ) values[j++] = zser.ZValues[i].Value;
                    pt.ClusterValues = values;
                    points.Add(pt);
                }
            }
        }


        public partial class TrendlineCalculator
        {
            /// <summary>
            /// Scratch worksheet. CalculateCoefficients writes into columns A and B and sometimes C
            /// onward, then clears them after each fit.
            /// </summary>
            private Worksheet _sheet = null;

            /// <summary>
            /// When true, LINEST is evaluated directly. When false, it is entered as an array
            /// formula across a row of cells and read back.
            /// </summary>
            internal bool UseEvaluateToCalculate { get; set; }


            public TrendlineCalculator(Worksheet sheetForCalcs)
            {
                _sheet = sheetForCalcs;
            }

            /// <summary>
            /// An empty series filter on the trendline matches every series name.
            /// </summary>
            private bool UseSeries(Trendline trendline, string seriesName)
            {
                string trendSer = trendline.Series.Value;
                return string.IsNullOrEmpty(trendSer) || trendSer == seriesName;
            }

            /// <summary>
            /// Fits one trendline per group that GetApplicableSeries returns, and maps each group
            /// key to its coefficient array. Returns null when the chart has no series or no series
            /// matched. A group with no usable points maps to null coefficients.
            /// </summary>
            public Dictionary<string, double[]> Calculate(SmallMultipleChart chart, Trendline trendline, int? animationFrame = null)
            {
                // FoundSeries is cleared first, so the check below only sees whether the series
                // lookup set it.
                trendline.FoundSeries = false;

                if (chart.Chart.Series.Count == 0) return null;

                Dictionary<string, List<Series>> workingSeries = GetApplicableSeries(chart, trendline);
                if (!trendline.FoundSeries) return null;

                int outputcount = GetOutputCount(trendline);
                Dictionary<string, double[]> trendlines = new Dictionary<string, double[]>(); // Output

                // The first series' point count is used only to size the lists up front.
                int numPoints = chart.Chart.Series[0].Points.Count; // All series same get #

                foreach (var kvp in workingSeries)
                {
                    int numSeries = kvp.Value.Count;
                    List<double> xvs = new List<double>(numSeries * numPoints);
                    List<double> yvs = new List<double>(numSeries * numPoints);

                    for (int i = 0; i < kvp.Value.Count; i++)
                    {
                        double?[] dpys, dpxs;
                        GetValues(kvp.Value[i], animationFrame, out dpys, out dpxs);


                        for (int j = 0; j < dpys.Length; j++)
                        {
                            // A point is skipped if its Y is null or NaN, or its X is when X
                            // values exist. Without X values, the 1-based point position is used,
                            // so Y [5, null, 7] gives the pairs (5,1) and (7,3).
                            if (!ValueValidForLinEst(dpys[j])) continue;
                            if (dpxs != null && !ValueValidForLinEst(dpxs[j])) continue;

                            // The list named xvs gathers the Y values and yvs gathers the X
                            // values. They are passed in that order as the ys and xs parameters
                            // below.
                            xvs.Add(dpys[j].Value);
                            yvs.Add(dpxs != null ? dpxs[j].Value : j + 1);
                        }
                    }
                    double[] coefficients = xvs.Count == 0 ? null : CalculateCoefficients(trendline, xvs.ToArray(), yvs.ToArray(), outputcount);
                    FixupCoefficients(trendline, coefficients);

                    trendlines.Add(kvp.Key, coefficients);
                }
                return trendlines;
            }

            private bool ValueValidForLinEst(double? dbl)
            {
                return dbl.HasValue && !double.IsNaN(dbl.Value);
            }

            /// <summary>
            /// Writes the ys into column A and the xs into column B of the scratch sheet. It then
            /// runs the LINEST formula for the trendline type and returns outputcount coefficients,
            /// with the highest power first and the intercept last. The data and output cells are
            /// cleared afterwards.
            /// </summary>
            protected virtual double[] CalculateCoefficients(Trendline trendline, double[] ys, double[] xs, int outputcount)
            {
                object[,] vals = new object[ys.Length, 2];

                for (int i = 0; i < ys.Length; i++)
                {
                    vals[i, 0] = ys[i];
                    vals[i, 1] = xs[i];
                }

                Range dataRange = _sheet.Cells[0, 0, vals.GetLength(0) - 1, vals.GetLength(1) - 1];
                dataRange.Value = vals;
                string formula;

                switch (trendline.Type)
                {
                    case Trendline.TrendlineTypes.Linear:
                        // A polynomial order above 1 raises X to an array of powers. Order 3 over
                        // 5 points gives =LINEST(A1:A5,B1:B5^{1,2,3}).
                        formula = "=LINEST(A1:A" + ys.Length.ToString() + ",B1:B" + ys.Length.ToString();
                        if (trendline.EquationOrder > 1)
                        {
                            string prefix = "";
                            formula += "^{";
                            for (int c = 1; c <= trendline.EquationOrder; c++)
                            {
                                formula += prefix + c.ToString();
                                prefix = ",";
                            }
                            formula += "}";
                        }
                        formula += ")";
                        break;
                    // Logarithmic fits Y against ln X, exponential fits ln Y against X, and power
                    // fits ln Y against ln X. Each returns a slope and an intercept.
                    case Trendline.TrendlineTypes.Logarithmic: formula = "=LINEST(A1:A" + ys.Length.ToString() + ",LN(B1:B" + ys.Length.ToString() + "))"; break;
                    case Trendline.TrendlineTypes.Exponential: formula = "=LINEST(LN(A1:A" + ys.Length.ToString() + "),B1:B" + ys.Length.ToString() + ")"; break;
                    case Trendline.TrendlineTypes.Power: formula = "=LINEST(LN(A1:A" + ys.Length.ToString() + "),LN(B1:B" + ys.Length.ToString() + "))"; break;
                    default: throw new NotImplementedException();
                }

                Range outputRange = null;
                object val;

                if (UseEvaluateToCalculate)
                {
                    val = _sheet.EvaluateValue(formula);
                }
                else
                {
                    // The array formula spans outputcount cells in the first row, starting at the
                    // third column, next to the data.
                    outputRange = _sheet.Cells[0, 2, 0, 2 + outputcount - 1];
                    outputRange.FormulaArray = formula;
                    val = outputRange.Value;
                }

                double[] coefficients = GetDoublesFromResult(outputcount, val);

                dataRange.ClearContents();
                if (outputRange != null)
                {
                    outputRange.ClearContents();
                }

                return coefficients;
            }

            /// <summary>
            /// Number of LINEST results to read. A polynomial of order n gives n coefficients plus
            /// an intercept, and every other type gives a slope and an intercept. Example: order 3
            /// gives 4.
            /// </summary>
            protected static int GetOutputCount(Trendline trendline)
            {
                switch (trendline.Type)
                {
                    case Model.Trendline.TrendlineTypes.Linear: return trendline.EquationOrder > 1 ? trendline.EquationOrder + 1 : 2;
                    case Trendline.TrendlineTypes.Logarithmic: return 2;
                    case Trendline.TrendlineTypes.Exponential: return 2;
                    case Trendline.TrendlineTypes.Power: return 2;
                    default: throw new NotImplementedException();
                }
            }

            /// <summary>
            /// Reads the formula result, which may be a 2-D array, a 1-D array, any enumerable or a
            /// single double. The first outputCount values are copied in order. Entries that are
            /// not doubles, and any that are missing, stay 0.
            /// </summary>
            protected static double[] GetDoublesFromResult(int outputCount, object val)
            {
                double[] coefficients = new double[outputCount];

                object[,] valArr = val as object[,];
                object[] vallArr = val as object[];
                IEnumerable val1D = val as IEnumerable;

                if (valArr != null)
                {
                    // The 2-D result is read along its first row, starting from the array's lower
                    // bounds.
                    int ly = valArr.GetLowerBound(1);
                    int lx = valArr.GetLowerBound(0);
                    for (int i = 0; i < coefficients.Length; i++)
                    {
                        object o = valArr[ly, lx + i];
                        if (o is double) coefficients[i] = (double)o;
                    }
                }
                else if (vallArr != null)
                {
                    int lx = vallArr.GetLowerBound(0);
                    for (int i = 0; i < coefficients.Length; i++)
                    {
                        object o = vallArr[lx + i];
                        if (o is double) coefficients[i] = (double)o;
                    }
                }
                else if (val1D != null)
                {
                    int i = 0;
                    foreach (object o in val1D)
                    {
                        if (i >= coefficients.Length) break;
                        if (o is double) coefficients[i] = (double)o;
                        i++;
                    }
                }
                else if (val is double)
                {
                    coefficients[0] = (double)val;
                }

                return coefficients;
            }



            /// <summary>
            /// Computes a moving average with a window of EquationOrder points for each series
            /// group. Several series in a group are first averaged point by point. Returns null
            /// when there are no series, no matching series, or no more points than the window
            /// size.
            /// </summary>
            public Dictionary<string, Tuple<double[], double[]>> CalculateMovingAverage(SmallMultipleChart chart, Trendline trendline, int? animationFrame = null)
            {
                trendline.FoundSeries = false;

                if (chart.Chart.Series.Count == 0) return null;
                int numPoints = chart.Chart.Series[0].Points.Count;
                if (numPoints <= trendline.EquationOrder) return null;


                Dictionary<string, List<Series>> workingSeries = GetApplicableSeries(chart, trendline);
                if (!trendline.FoundSeries) return null;

                Dictionary<string, Tuple<double[], double[]>> trendlines = new Dictionary<string, Tuple<double[], double[]>>(); // Output

                foreach (var kv in workingSeries)
                {
                    int numSeries = kv.Value.Count;
                    Queue<double> queueY = new Queue<double>(trendline.EquationOrder + 1);
                    double[] yValues = new double[numPoints];

                    Queue<double> queueX = chart.IsXYChart ? new Queue<double>(trendline.EquationOrder + 1) : null;
                    double[] xValues = chart.IsXYChart ? new double[numPoints] : null;

                    // All series values are fetched first so that each point can be averaged
                    // across the group's series.
                    double?[][] yS = new double?[numSeries][];
                    double?[][] xS = chart.IsXYChart ? new double?[numSeries][] : null;

                    for (int j = 0; j < numSeries; j++)
                    {
                        double?[] dpys, dpxs;
                        GetValues(kv.Value[j], animationFrame, out dpys, out dpxs);
                        yS[j] = dpys;
                        if (xS != null) xS[j] = dpxs;
                    }


                    for (int i = 0; i < numPoints; i++)
                    {
                        double y;
                        if (numSeries == 1)
                        {
                            // Missing values become NaN, and GetAverage decides how NaN affects
                            // the mean.
                            y = yS[0][i].GetValueOrDefault(double.NaN);
                        }
                        else
                        {
                            double[] yArr = new double[numSeries];
                            for (int j = 0; j < numSeries; j++)
                            {
                                yArr[j] = yS[j][i].GetValueOrDefault(double.NaN);
                            }
                            y = GetAverage(yArr);
                        }

                        queueY.Enqueue(y);

                        // The queue holds at most EquationOrder values. A result is produced only
                        // once it is full, so the first EquationOrder-1 results are NaN. Example:
                        // window 3 over 1,2,3,4 gives NaN, NaN, 2, 3.
                        if (queueY.Count > trendline.EquationOrder) queueY.Dequeue();

                        yValues[i] = queueY.Count == trendline.EquationOrder ? GetAverage(queueY) : double.NaN;


                        if (xValues != null)
                        {
                            double x;
                            if (numSeries == 1)
                            {
                                x = xS[0][i].GetValueOrDefault(double.NaN);
                            }
                            else
                            {
                                double[] xArr = new double[numSeries];
                                for (int j = 0; j < numSeries; j++)
                                {
                                    xArr[j] = xS[j][i].GetValueOrDefault(double.NaN);
                                }
                                x = GetAverage(xArr);
                            }
                            queueX.Enqueue(x);

                            if (queueX.Count > trendline.EquationOrder) queueX.Dequeue();

                            // X values are averaged over the same window, so each averaged Y keeps
                            // its matching averaged X.
                            xValues[i] = queueX.Count == trendline.EquationOrder ? GetAverage(queueX) : double.NaN;
                        }
                    }

                    // For XY Charts the Y Values & X Values for the EquationOrder Count at the start need to be thrown away since they are avglines & nans
                    // For Multi XY charts it becomes more complicated
                    // Consider the multi-xy charts, they can result in the Ys of X series on Y series being in a different order
                    // To choose which set of points to skip, its easiest to use the X values.  Since it will be wrong to assume, for instance, 1 series on another
                    // occured in _Points, 3, 4, 5, 0_ then further along _Points, 1, 2, 3, 4_ is then considered to be from the same series, it would actually be from the
                    // next series ( or XSeries )

                    if (chart.IsXYChart)
                    {
                        // For XY charts the leading NaN entries are dropped from both arrays. Each
                        // keeps length minus EquationOrder plus 1, so 4 points with window 3 leave
                        // 2 values.
                        double[] xArr = new double[yValues.Length - trendline.EquationOrder + 1];
                        Array.Copy(yValues, trendline.EquationOrder - 1, xArr, 0, xArr.Length);
                        yValues = xArr;

                        double[] yArr = new double[xValues.Length - trendline.EquationOrder + 1];
                        Array.Copy(xValues, trendline.EquationOrder - 1, yArr, 0, yArr.Length);
                        xValues = yArr;
                    }

                    // Category charts keep the NaN-padded Y array so it stays aligned with the
                    // categories, and their X array stays null.
                    trendlines[kv.Key] = System.Tuple.Create(yValues, xValues);
                }
                return trendlines;
            }
        }
    }
}
