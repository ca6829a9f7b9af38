/*
 * Finishes a small-multiple chart after its panels (chart areas) are laid out, adjusting axes and
 * then formatting points. FixupAxes turns hidden category ticks into enabled transparent ticks,
 * fixes the X range for point-like series types and sets an automatic X label interval.
 * CheckAxisMax lowers axis maxima by a millionth of their interval on every panel except the top
 * row or the rightmost column. CheckY2Axis turns off the Y2 axis when no series uses it.
 * FormatPoints applies business rules first, then area-level custom tuples, then point-level
 * custom tuples, then styling for the chart type, clustering and blank-value handling, all through
 * the shared SmallMultipleChart and Chart objects.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.Borders;
using TalmeVio.Data.Client;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View.Charting;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder : ChartBuilder
    {
        /// <summary>
        /// FoundY2Series only decides whether the fixed half-unit X range is set for point-like
        /// series types; the other axis fixes ignore it.
        /// </summary>
        private void FixupAxes(bool FoundY2Series)
        {
            // Bar charts take the first branch, which changes AxisY tick marks where the other
            // branch changes AxisX, and later code uses panel height instead of width for them.
            bool Horiz = Chart.IsBar;

            if (Horiz)
            {

                // fix the X axis when invisible
                if (!SmallMultipleChart.Template.ChartArea.AxisY.MajorTick.Enabled)
                {
                    foreach (TalmeVio.Model.SmallMultipleChart.ChartAreaInfo chartAreaInfo in SmallMultipleChart.ChartAreaInfos.Values)
                    {

                        if (chartAreaInfo.HasXAxisLabel)
                        {
                            // The panel is found by the name stored in its info, so that name must
                            // match an entry in Chart.ChartAreas.
                            ChartArea a = SmallMultipleChart.Chart.ChartAreas[chartAreaInfo.ChartAreaName];

                            TickMark mark = a.AxisY.MajorTickMark;
                            // The tick is enabled but drawn with a transparent solid line of size
                            // 1, so it is switched on yet never visibly drawn.
                            mark.Enabled = true;
                            mark.Size = 1f;
                            mark.LineColor = Color.Transparent;
                            mark.LineDashStyle = BorderStyles.Solid;
                        }

                        if (chartAreaInfo.HasYAxisLabel)
                        {
                            ChartArea a = SmallMultipleChart.Chart.ChartAreas[chartAreaInfo.ChartAreaName];

                            // A negative Y minimum puts zero inside the value range; the category
                            // marks are then not drawn next to the axis line.
                            if (a.AxisY.Minimum < 0)
                            {
                                a.AxisX.IsMarksNextToAxis = false;
                            }
                        }
                    }
                }
            }
            else
            {

                // fix the X axis when invisible
                if (!SmallMultipleChart.Template.ChartArea.AxisX.MajorTick.Enabled && SmallMultipleChart.ChartAreaInfos != null)
                {

                    foreach (TalmeVio.Model.SmallMultipleChart.ChartAreaInfo chartAreaInfo in SmallMultipleChart.ChartAreaInfos.Values)
                    {
                        if (chartAreaInfo.HasXAxisLabel)
                        {
                            ChartArea a = SmallMultipleChart.Chart.ChartAreas[chartAreaInfo.ChartAreaName];

                            TickMark mark = a.AxisX.MajorTickMark;
                            mark.Enabled = true;
                            mark.Size = 1f;
                            mark.LineColor = Color.Transparent;
                            mark.LineDashStyle = BorderStyles.Solid;

                            // The primary and secondary Y axes are checked separately; a negative
                            // minimum on either one clears the flag.
                            if (a.AxisY.Minimum < 0)
                            {
                                a.AxisX.IsMarksNextToAxis = false;
                            }

                            if (a.AxisY2.Minimum < 0)
                            {
                                a.AxisX.IsMarksNextToAxis = false;
                            }
                        }
                    }
                }



                // Only box plot, bubble, point and candlestick templates get a fixed X range;
                // other types keep their existing X settings.
                switch (SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.Type)
                {
                    case SeriesChartType.BoxPlot:
                    case SeriesChartType.Bubble:
                    case SeriesChartType.Point:
                    case SeriesChartType.Candlestick:
                        if (!FoundY2Series)
                        {
                            // RetrievedMembers[0][0].Count is used as the category count, so each
                            // level must exist and be non-null before it is read.
                            if (SmallMultipleChart.RetrievedMembers != null && SmallMultipleChart.RetrievedMembers.Count > 0 && SmallMultipleChart.RetrievedMembers[0] != null && SmallMultipleChart.RetrievedMembers[0].Count > 0 && SmallMultipleChart.RetrievedMembers[0][0] != null)
                            {
                                foreach (ChartArea a in Chart.ChartAreas)
                                {

                                    // Example: with 5 categories the X axis runs from 0.5 to 5.5
                                    // and crosses at 0.5, so the categories at 1 to 5 each sit
                                    // half a unit from the panel edges. Every panel gets the same
                                    // range.
                                    a.AxisX.Crossing = a.AxisX.Minimum = a.AxisX.IntervalOffset = 0.5;
                                    a.AxisX.Maximum = SmallMultipleChart.RetrievedMembers[0][0].Count + 0.5;

                                }
                            }
                        }
                        break;
                }
            }

            // An interval of -1 on the template means the interval is computed here; column charts
            // are excluded and keep their own labelling.
            if (SmallMultipleChart.Template.ChartArea.AxisX.LabelStyle.Interval == -1 && SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.Type != SeriesChartType.Column)
            {
                // ChartAreaSize is a percentage of the whole chart, so this gives one panel's
                // length in pixels along the category axis.
                float entirePlotAreaWidthPx = (Horiz ? SmallMultipleChart.Height * SmallMultipleChart.ChartAreaSize.Height / 100f : SmallMultipleChart.Width * SmallMultipleChart.ChartAreaSize.Width / 100f);
                // Example: chart width 400 with ChartAreaSize.Width 25 gives 100 px; with
                // MinimumRequiredSize 30, about 3.33 labels fit.
                float labelsToFit = entirePlotAreaWidthPx / SmallMultipleChart.Template.ChartArea.AxisX.LabelStyle.MinimumRequiredSize;

                if (SmallMultipleChart.RetrievedMembers != null && SmallMultipleChart.RetrievedMembers.Count > 0 && SmallMultipleChart.RetrievedMembers[0] != null && SmallMultipleChart.RetrievedMembers[0].Count > 0)
                {
                    // Continuing the example, 10 categories / 3.33 = 3.0, so every third label is
                    // shown. A count of zero gives an interval of 0.
                    double labelInterval = Math.Ceiling(SmallMultipleChart.RetrievedMembers[0][0].Count / labelsToFit);

                    foreach (TalmeVio.Model.SmallMultipleChart.ChartAreaInfo caInfo in SmallMultipleChart.ChartAreaInfos.Values)
                    {
                        // Only infos marked as chart areas map to an entry in Chart.ChartAreas;
                        // other entries are skipped.
                        if (caInfo.IsChartArea)
                        {
                            ChartArea a = SmallMultipleChart.Chart.ChartAreas[caInfo.ChartAreaName];

                            // Panels whose X labels are disabled keep their own interval.
                            if (a.AxisX.LabelStyle.Enabled)
                            {
                                a.AxisX.LabelStyle.Interval = labelInterval;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a value just below the current maximum. Example: Maximum 100 with Interval 20
        /// gives 99.99998. An interval of 0 leaves the maximum unchanged.
        /// </summary>
        private static double GetNewMax(Axis a)
        {
            return a.Maximum - (a.Interval / 1e6);
        }

        // nudges the maximums of the axes slightly below their current values
        private void CheckAxisMax()
        {
            // Nothing is changed when there are no panels or when the vertical padding between
            // panels is more than 1 px.
            if (Chart.ChartAreas.Count == 0 || SmallMultipleChart.YChartAreaPaddingPx > 1)
                return;

            bool DoYMax = true;
            bool DoXMax = true;

            bool Horiz = Chart.IsBar;

            // When panels wrap in a vertical chart, Y maxima are left alone and only X maxima may
            // change.
            if (SmallMultipleChart.IsWrappingOn && !Horiz)
            {
                DoYMax = false;
            }

            ChartArea FirstArea = Chart.ChartAreas[0];
            // Panels whose Y position equals the first panel's Y form the top row, which keeps its
            // Y maximum in vertical charts.
            float FirstOnRow = FirstArea.Position.Y;


            // The value itself is only tested against NaN here; it decides whether the rightmost
            // column position is needed at all.
            double NewXMax = GetNewXMax(FirstArea);
            // LastInRow stays -1 when no column chart and no bar chart is involved or when no info
            // is a chart area, so no panel matches it below.
            float LastInRow = -1;
            if (!double.IsNaN(NewXMax) || Horiz)
            {
                foreach (TalmeVio.Model.SmallMultipleChart.ChartAreaInfo CAInfo in SmallMultipleChart.ChartAreaInfos.Values)
                {
                    if (CAInfo.IsChartArea)
                    {
                        // LastInRow becomes the largest X among chart-area infos; it is compared
                        // with area.Position.X to find the rightmost column of panels.
                        LastInRow = Math.Max(LastInRow, CAInfo.X);
                    }
                }
            }

            for (int CA = 0; CA < Chart.ChartAreas.Count; CA++)
            {
                ChartArea area = Chart.ChartAreas[CA];

                if (DoYMax)
                {
                    if (Horiz)
                    {
                        // In bar charts the value axis runs horizontally, so panels in the
                        // rightmost column keep their maximum and all others are lowered.
                        if (area.Position.X != LastInRow)
                        {
                            GetNewYMax(area, out double NewYAxisMax, out double NewY2AxisMax);

                            area.AxisY.Maximum = NewYAxisMax;

                            if (!double.IsNaN(NewY2AxisMax))
                            {
                                area.AxisY2.Maximum = NewY2AxisMax;
                            }
                        }
                    }
                    else
                    {
                        // In vertical charts the top-row panels keep their Y maximum and every
                        // lower panel is lowered.
                        if (area.Position.Y != FirstOnRow)
                        {
                            GetNewYMax(area, out double NewYAxisMax, out double NewY2AxisMax);

                            area.AxisY.Maximum = NewYAxisMax;

                            if (!double.IsNaN(NewY2AxisMax))
                            {
                                area.AxisY2.Maximum = NewY2AxisMax;
                            }
                        }
                    }
                }

                if (DoXMax)
                {
                    // X maxima change only for column charts, because GetNewXMax returns NaN for
                    // every other type; the rightmost column keeps its X maximum.
                    double NewCAXMax = GetNewXMax(area);

                    if (!double.IsNaN(NewCAXMax))
                    {
                        if (area.Position.X != LastInRow)
                        {
                            area.AxisX.Maximum = NewCAXMax;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns NaN for any template type other than Column, which callers read as "leave the X
        /// maximum alone".
        /// </summary>
        private double GetNewXMax(ChartArea FirstArea)
        {
            if (SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.Type != SeriesChartType.Column)
            {
                return double.NaN;
            }

            return GetNewMax(FirstArea.AxisX);
        }

        private void GetNewYMax(ChartArea FirstArea, out double NewYAxisMax, out double NewY2AxisMax)
        {
            NewYAxisMax = GetNewMax(FirstArea.AxisY);
            // NaN is returned for Y2 when the template disables it, and callers then leave
            // AxisY2.Maximum untouched.
            NewY2AxisMax = SmallMultipleChart.Template.ChartArea.AxisY2.Enabled ? GetNewMax(FirstArea.AxisY2) : double.NaN;
        }

        // disables the Y2 axis if no series is being given a dedicated Y2 axis
        private void CheckY2Axis(bool FoundY2Series)
        {
            if (SmallMultipleChart.Template.ChartArea.AxisY2.Enabled && !FoundY2Series)
            {
                // Every panel's Y2 axis is disabled, not just the template's.
                for (int CA = 0; CA < Chart.ChartAreas.Count; CA++)
                {
                    Chart.ChartAreas[CA].AxisY2.Enabled = AxisEnabled.False;
                }
            }
        }

        /// <summary>
        /// The business-rule and custom-tuple steps always run, in this order, before any styling
        /// for the chart type; clustering and blank handling come last.
        /// </summary>
        private void FormatPoints(DataEngine de)
        {
            FormatFromBusinessRules(de);
            FormatAreasFromCustomTuples();
            FormatPointsFromCustomTuples();

            int Marksize = SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.MarkerSize;
            int MinMarkSize = SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.MarkerMinSize;
            bool AutoAdjustSize = SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyle == MarkerStyle.Automatic;

            // Only one of the map, Z-colour, pie or other branches runs, checked in that order.
            if (SmallMultipleChart.CustomChartType == Model.SmallMultipleChart.CustomChartTypes.Map)
            {
                FormatMapPoints();
            }
            else if (SmallMultipleChart.HasZColors)
            {
                FormatZPoints(MinMarkSize, Marksize, 1, AutoAdjustSize);
            }
            else if (Chart.IsPie)
            {
                FormatPointsByCategory();
                HideLabelsForEmptyData();

                switch (SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx)
                {
                    // Pie points are exploded only for the Flag marker style.
                    case MarkerStyleEx.Flag:
                        ExplodePoints();
                        break;
                }
            }
            else
            {
                switch (SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx)
                {
                    case MarkerStyleEx.Ring:
                        FormatDotPoints(Marksize, 1, AutoAdjustSize);
                        break;

                    default:
                        // Colouring by category takes priority; otherwise the case where the first
                        // retrieved member set has exactly one entry goes to FormatLinesToPoints.
                        if (SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.ColourByCategory)
                        {
                            FormatPointsByCategory();
                        }
                        else if (SmallMultipleChart.RetrievedMembers != null && SmallMultipleChart.RetrievedMembers.Count > 0 && SmallMultipleChart.RetrievedMembers[0].Count > 0 && SmallMultipleChart.RetrievedMembers[0][0].Count == 1)
                        {
                            FormatLinesToPoints();
                        }
                        break;

                }
            }

            if (SmallMultipleChart.ClusterInfo.Enabled)
            {
                ClusterPoints();
            }

            // With any blank handling other than Zero, every series that implements
            // IAutoScaleSeries has its empty points formatted.
            if (SmallMultipleChart.BlankValueHandling != DisplayBlanksType.Zero)
            {
                foreach (TalmeVio.Model.Charting.IAutoScaleSeries s in Chart.Series.OfType<TalmeVio.Model.Charting.IAutoScaleSeries>())
                {
                    FormatEmptyPoints(s, SmallMultipleChart.BlankValueHandling);
                }
            }

        }

        private void FormatFromBusinessRules(DataEngine de)
        {
            // Business rules apply only when enabled, for table-query sources, and when the rule
            // manager reports rules for this data engine and connection.
            if (!SmallMultipleChart.UseBusinessRules)
            {
                return;
            }

            if (SmallMultipleChart.DataSourceType != DataSourceTypes.TableQuery)
            {
                return;

            }

            if (!Workbook.BusinessRuleManager.HasRules(de, SmallMultipleChart.Report.Connection))
            {
                return;
            }

            BusinessChartFormatter BCF = new BusinessChartFormatter(de, Workbook, SmallMultipleChart);

            BCF.Format();

        }

        private void FormatPointsFromCustomTuples()
        {
            // Tuple coordinates are keyed 0 category, 1 series, 2 column, 3 row. A missing key
            // gives -1, which matches anything. Sorting puts -1 first, so broader tuples are
            // applied before more specific ones.
            var orderedTuples =

                SmallMultipleChart.CustomisedTuples
                    .Where(ct => (ct.Type == SmallMultipleChart.CustomisedTuple.Types.DataPoint || ct.Type == SmallMultipleChart.CustomisedTuple.Types.DataPointForSeriesType)
                        && ct.TupleCoordinates != null && ct.SeriesTemplate != null)
                    .Select(ct => new { ct, row = GetCoordOrDefault(ct.TupleCoordinates, 3, -1) })
                    .Select(a => new { a.ct, a.row, col = GetCoordOrDefault(a.ct.TupleCoordinates, 2, -1) })
                    .Select(a => new { a.ct, a.row, a.col, ser = GetCoordOrDefault(a.ct.TupleCoordinates, 1, -1) })
                    .Select(a => new { a.ct, a.row, a.col, a.ser, cat = GetCoordOrDefault(a.ct.TupleCoordinates, 0, -1) })
                    .OrderBy(a => a.row)
                    .ThenBy(a => a.col)
                    .ThenBy(a => a.ser)
                    .ThenBy(a => a.cat)
                    .Select(a => new { a.row, a.col, a.ser, a.cat, a.ct });

            foreach (var c in orderedTuples)
            {

                foreach (TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries yseries in Chart.Series.Cast<TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries>().Where(s => s.SeriesType == TalmeVio.Model.Charting.SeriesTypes.Data))
                {
                    Series series = yseries.Series;
                    int row, col, ser;

                    // A tuple with neither row nor column is matched as if every series were in
                    // panel 0,0, using the series' SeriesRow as its index instead of parsing its
                    // name.
                    if (c.row == -1 && c.col == -1)
                    {
                        row = col = 0;
                        ser = yseries.SeriesRow;
                    }
                    else
                    {
                        // Otherwise the panel column, row and series index are parsed from the
                        // series name.
                        TalmeVio.Model.SmallMultipleChart.ParseSeriesName(series.Name, out col, out row, out ser);
                    }

                    // do the actual formatting based on the template in the custom tuple
                    Action<CustomSeriesTemplate, IDataPointCustomProperties> ApplyFormat;

                    if (c.ct.Type == SmallMultipleChart.CustomisedTuple.Types.DataPointForSeriesType)
                    {
                        ApplyFormat = (t, idp) => CopySettingsForSeriesType(SmallMultipleChart.Template, t, yseries, idp);
                    }
                    else
                    {
                        ApplyFormat = (t, idp) => CopySettings(SmallMultipleChart.Template, t, yseries.Series, idp);
                    }

                    // Each coordinate either is -1 and matches everything or must equal the
                    // series' own value, otherwise the series is skipped.
                    if (c.row != -1 && c.row != row)
                    {
                        continue;
                    }

                    if (c.col != -1 && c.col != col)
                    {
                        continue;
                    }

                    if (c.ser != -1 && c.ser != ser)
                    {
                        continue;
                    }

                    // A tuple without a category coordinate (-1) or with one past the last point
                    // formats no points at level.
                    if (c.cat > -1 && c.cat < series.Points.Count)
                    {
                        // Example: category 2 on a series with 6 points formats points 2 to 5 when
                        // ApplyTo is All, and only point 2 otherwise.
                        int from = c.cat, to = c.ct.ApplyTo == SmallMultipleChart.CustomisedTuple.ApplyToTypes.All ? series.Points.Count : from + 1;

                        for (int point = from; point < to; point++)
                        {
                            ApplyFormat(c.ct.SeriesTemplate, series.Points[point]);
                        }

                        // Set only when at least one point was formatted.
                        series.HasPointOverrides = true;
                    }
                }
            }
        }

        private void FormatAreasFromCustomTuples()
        {
            // Only the row and column coordinates matter here; category and series coordinates of
            // area tuples are ignored.
            var orderedTuples =
                SmallMultipleChart.CustomisedTuples
                    .Where(ct => (ct.Type == SmallMultipleChart.CustomisedTuple.Types.Area || ct.Type == SmallMultipleChart.CustomisedTuple.Types.AreaForSeriesType)
                        && ct.TupleCoordinates != null && ct.SeriesTemplate != null)
                    .Select(ct => new { ct, row = GetCoordOrDefault(ct.TupleCoordinates, 3, -1) })
                    .Select(a => new { a.ct, a.row, col = GetCoordOrDefault(a.ct.TupleCoordinates, 2, -1) })
                    .OrderBy(a => a.row)
                    .ThenBy(a => a.col)
                    .Select(a => new { a.row, a.col, a.ct });

            // the row & col variables seem to be inverted. This is intentional, but it should be refactored...
            foreach (var c in orderedTuples)
            {

                foreach (TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries yseries in Chart.Series.Cast<TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries>().Where(s => s.SeriesType == TalmeVio.Model.Charting.SeriesTypes.Data))
                {
                    Series series = yseries.Series;
                    int row, col, ser;

                    TalmeVio.Model.SmallMultipleChart.ParseSeriesName(series.Name, out col, out row, out ser);

                    // do the actual formatting based on the template in the custom tuple
                    Action<CustomSeriesTemplate, IDataPointCustomProperties> ApplyFormat;

                    if (c.ct.Type == SmallMultipleChart.CustomisedTuple.Types.AreaForSeriesType)
                    {
                        ApplyFormat = (t, idp) => CopySettingsForSeriesType(SmallMultipleChart.Template, t, yseries, idp);
                    }
                    else
                    {
                        ApplyFormat = (t, idp) => CopySettings(SmallMultipleChart.Template, t, yseries.Series, idp);
                    }

                    if (c.row != -1 && c.row != row)
                    {
                        continue;
                    }

                    if (c.col != -1 && c.col != col)
                    {
                        continue;
                    }

                    // The series itself is passed as the target, so the template is applied to the
                    // whole series instead of to single points.
                    ApplyFormat(c.ct.SeriesTemplate, series);
                }
            }

        }

        /// <summary>
        /// Coordinates are stored 1-based, so a stored 1 becomes index 0; a missing axis returns
        /// defaultValue.
        /// </summary>
        private static int GetCoordOrDefault(Dictionary<int, IVariable<int>> coords, int axis, int defaultValue)
        {
            // set to -1 (all)
            if (!coords.TryGetValue(axis, out IVariable<int> val))
            {
                return defaultValue;
            }
            return val.Value - 1; // make 0 based
        }
    }
}
