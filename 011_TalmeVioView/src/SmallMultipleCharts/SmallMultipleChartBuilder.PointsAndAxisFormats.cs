/*
 * Sets the colours, marker images, labels and axis labels of a small-multiple chart whose series
 * are already built, and works out the number formats for its axes. Most point methods walk
 * Chart.Series, cast each series to IYSmallMultipleSeries and change only Data series. Colours
 * come from the template palette, from customised tuples keyed by category or series row, or from
 * a gradient over a Y or Z range. That range is read from ChartAreaInfos per (page, section) when
 * ZValueMinMaxPerChart is set, or is otherwise merged across all areas, and FormatMapPoints calls
 * PopulateYMinMax first so the Y ranges exist before they are read. Axis formats are looked up in
 * order: a measure's own format, then a matching slice highlight, then a format derived from the
 * axis scale.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.SmallMultipleChart;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Controller;
using TalmeVio.Data.Relational;
using System.Drawing;
using Axis = TalmeVio.Model.Charting.Axis;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder : ChartBuilder
    {
        /// <summary>
        /// Colours each point of every data series by its index. Point i uses the customised
        /// category template i when one exists and otherwise uses palette colour i modulo the
        /// palette size, so all series share the same colour for the same category.
        /// </summary>
        private void FormatPointsByCategory()
        {
            CustomSeriesTemplate[] templates = null;
            if (SmallMultipleChart.RetrievedMembers[0].Count > 0)
            {
                // Makes one template slot per category member in the first retrieved tuple, so the
                // slot index matches the point index used in the loop below.
                templates = new CustomSeriesTemplate[SmallMultipleChart.RetrievedMembers[0][0].Count];
                for (int i = 0; i < templates.Length; i++)
                {
                    // A null lookup result leaves the slot null, which later means "use the
                    // palette" for that category.
                    CustomisedTuple ct = SmallMultipleChart.CustomisedTuples.FindByTuple(0, i, CustomisedTuple.Types.Categories);
                    templates[i] = (null == ct) ? null : ct.SeriesTemplate;
                }
            }

            foreach (Series s in this.Chart.Series)
            {
                IYSmallMultipleSeries ys = s as IYSmallMultipleSeries;
                if (ys.SeriesType == SeriesTypes.Data)
                {
                    for (int i = 0; i < ys.Series.Points.Count; ++i)
                    {
                        DataPoint ap = ys.Series.Points[i];
                        if (null == templates[i])
                        {
                            // The modulo wraps the palette: with 4 palette colours, point 5 gets
                            // colour index 1. Fill and marker are given the same colour so that
                            // line and marker chart types look alike.
                            var color = this.SmallMultipleChart.Template.SeriesColors[i % this.SmallMultipleChart.Template.SeriesColors.Count];
                            ap.Color = ap.MarkerColor = color;
                        }
                        else
                        {
                            // A customised category overrides the palette. Its settings are copied
                            // onto this one point through CopySettings, together with the chart
                            // template and the owning series.
                            CopySettings(this.SmallMultipleChart.Template, templates[i], ys.Series, ap);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Blanks the label of every data point whose Y value is zero or null. GetValueOrDefault
        /// turns null into 0, so both cases match.
        /// </summary>
        private void HideLabelsForEmptyData()
        {
            foreach (var s in Chart.Series)
            {
                IYSmallMultipleSeries ys = s as IYSmallMultipleSeries;
                if (ys.SeriesType == SeriesTypes.Data)
                {
                    for (int i = 0; i < ys.Series.Points.Count; ++i)
                    {
                        // A single space is set instead of leaving the label alone, so the point
                        // shows no label text.
                        if (ys.YValues[i].GetValueOrDefault() == 0)
                            ys.Series.Points[i].Label = " ";
                    }
                }
            }
        }

        /// <summary>
        /// Sets the "Exploded" custom property to "true" on every point of every data series.
        /// Non-data series are left alone.
        /// </summary>
        private void ExplodePoints()
        {
            foreach (var s in Chart.Series)
            {
                IYSmallMultipleSeries ys = s as IYSmallMultipleSeries;
                if (ys.SeriesType == SeriesTypes.Data)
                {
                    for (int i = 0; i < ys.Series.Points.Count; ++i)
                    {
                        ys.Series.Points[i]["Exploded"] = "true";
                    }
                }
            }
        }

        /// <summary>
        /// Gives dot points a generated marker image, either a filled circle of Size or a ring of
        /// Size with stroke Width. With colour-by-category, every point gets its own image coloured
        /// by its index. Otherwise one image per series is coloured by series row, and the series'
        /// customised tuple can override it.
        /// </summary>
        private void FormatDotPoints(int Size, int Width, bool FillCircles)
        {
            if (this.SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.ColourByCategory)
            {
                foreach (Series series in this.Chart.Series)
                {
                    IYSmallMultipleSeries ys = series as IYSmallMultipleSeries;
                    if (ys.SeriesType == SeriesTypes.Data)
                    {
                        for (int i = 0; i < ys.Series.Points.Count; ++i)
                        {
                            DataPoint p = ys.Series.Points[i];

                            // Point index modulo palette size: with 6 colours, point 8 uses colour
                            // 2.
                            int COLOR = i % this.SmallMultipleChart.Template.SeriesColors.Count; // Should be 0..Count-1
                            Color point_color = this.SmallMultipleChart.Template.SeriesColors[COLOR];

                            // A separate image is generated for every point, because neighbouring
                            // points in a series may differ in colour.
                            string image = FillCircles ? SmallMultipleChartController.DrawCircle(point_color, Size) : SmallMultipleChartController.DrawRing(point_color, Size, Width);
                            p.MarkerImage = image;
                        }
                    }
                }
                // Returning here keeps the per-series branch below from overwriting the per-point
                // images just set.
                return;
            }

            foreach (Series series in this.Chart.Series)
            {
                IYSmallMultipleSeries ys = series as IYSmallMultipleSeries;
                if (ys.SeriesType == SeriesTypes.Data)
                {
                    // Series row modulo palette size: row 7 with 5 palette colours gives index 2.
                    int COLOR = ys.SeriesRow % this.SmallMultipleChart.Template.SeriesColors.Count;
                    Color color = this.SmallMultipleChart.Template.SeriesColors[COLOR];

                    // ct stays null when the row has no customised tuple. The null-conditional
                    // chains below then fall back to the palette colour and the Width argument.
                    this.handler.CustomTuplesBySeries.TryGetValue(ys.SeriesRow, out var ct);

                    // A filled circle takes the template's fill Color, while a ring takes its
                    // BorderColor and BorderWidth. Each value falls back on its own when it is not
                    // set.
                    Color circle_color = ct?.SeriesTemplate?.Color ?? color;
                    Color border_color = ct?.SeriesTemplate?.BorderColor ?? color;
                    int border_width = ct?.SeriesTemplate?.BorderWidth ?? Width;

                    // The image is drawn once and shared by every point in the series.
                    string image = FillCircles ? SmallMultipleChartController.DrawCircle(circle_color, Size) : SmallMultipleChartController.DrawRing(border_color, Size, border_width);

                    foreach (DataPoint point in ys.Series.Points)
                    {
                        point.MarkerImage = image;
                    }
                }
            }
        }

        /// <summary>
        /// Styles points from their Z values. ZColors paints the point with a gradient colour. Ring
        /// draws a gradient-coloured circle or ring image. VariableSize scales a circle or ring
        /// between MinSize and Size. The Z range is either per chart area or the one merged below.
        /// </summary>
        private void FormatZPoints(int MinSize, int Size, int Width, bool FillCircles)
        {
            // Sentinel start values for the merged range. They are only filled and used when
            // ranges are not kept per chart.
            double min = Double.MaxValue, max = Double.MinValue;
            if (!this.SmallMultipleChart.ZValueMinMaxPerChart)
            {
                foreach (var info in this.SmallMultipleChart.ChartAreaInfos.Values)
                {
                    min = Math.Min(min, info.ZMinimum);
                    max = Math.Max(max, info.ZMaximum);
                }
            }

            foreach (var sd in this.Chart.Series)
            {
                IYSmallMultipleSeries ys = sd as IYSmallMultipleSeries;
                if (ys.SeriesType == SeriesTypes.Data)
                {
                    // Only series that also carry Z values are styled. Other data series are
                    // skipped.
                    IZSmallMultipleSeries z = ys as IZSmallMultipleSeries;
                    if (null != z)
                    {
                        double zMinimum, zMaximum;
                        if (this.SmallMultipleChart.ZValueMinMaxPerChart)
                        {
                            // Chart area ranges are keyed by a Point made of the series' page and
                            // section.
                            ChartAreaInfo info = this.SmallMultipleChart.ChartAreaInfos[new Point(ys.ChartAreaPage, ys.ChartAreaSection)];
                            zMinimum = info.ZMinimum;
                            zMaximum = info.ZMaximum;
                        }
                        else
                        {
                            zMinimum = min;
                            zMaximum = max;
                        }

                        // Colour-by-category is read from the Y axis that matches the series' own
                        // axis type (primary or secondary). The marker style below is read from
                        // the template's AxisY.
                        bool colourByCategory = ((AxisWithScaleTemplate)this.SmallMultipleChart.Template.ChartArea.Axes[AxisDirection.Y, ys.Series.YAxisType]).SeriesTemplate.ColourByCategory;

                        this.handler.CustomTuplesBySeries.TryGetValue(ys.SeriesRow, out var ct);

                        // Ring stroke width comes from the series' customised tuple if it has one,
                        // and otherwise from the Width argument.
                        int borderWidth = ct?.SeriesTemplate?.BorderWidth ?? Width;

                        // The loop runs over the Z values and indexes the points by the same
                        // position, one point per Z value.
                        for (int i = 0; i < z.ZValues.Length; i++)
                        {
                            DataPoint p = ys.Series.Points[i];
                            double? value = z.ZValues[i];

                            // ZColors and Ring share the gradient colour computation. They differ
                            // only in whether the colour goes onto the point itself or into a
                            // drawn image.
                            if (this.SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.ZColors ||
                                this.SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.Ring)
                            {
                                // A null Z value gets NullColor instead of a place on the
                                // gradient.
                                Color color = value.HasValue ? ColorGenerator.InterpolateColor(zMinimum, zMaximum, value.Value, this.SmallMultipleChart.ValueColorGradient) : NullColor;

                                if (this.SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.ZColors)
                                {
                                    // Fill, border, marker and marker border all get the same
                                    // colour, so the point shows as a single colour.
                                    p.Color = p.BorderColor = p.MarkerColor = p.MarkerBorderColor = color;
                                }
                                else
                                {
                                    string image = FillCircles ? SmallMultipleChartController.DrawCircle(color, Size) : SmallMultipleChartController.DrawRing(color, Size, borderWidth);
                                    p.MarkerImage = image;
                                }
                            }
                            else if (this.SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.MarkerStyleEx == MarkerStyleEx.VariableSize)
                            {
                                // Marker diameter is interpolated between MinSize and Size using
                                // the template's sizing mode and MinAtZero setting. A null Z value
                                // gets the smallest size.
                                int realSize = value.HasValue ? SizeGenerator.Interpolate(this.SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.SizingMode, this.SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.MinAtZero, zMinimum, zMaximum, value.Value, MinSize, Size) : MinSize;

                                Color color;

                                // With colour-by-category, the point index picks the palette
                                // colour. Otherwise the series' own colour is used.
                                if (colourByCategory)
                                {
                                    int COLOR = i % this.SmallMultipleChart.Template.SeriesColors.Count; // Should be 0..Count-1
                                    color = this.SmallMultipleChart.Template.SeriesColors[COLOR];
                                }
                                else
                                {
                                    color = ys.Series.Color;
                                    // A transparent series colour is treated as unset. The
                                    // customised border colour is used instead, or the palette
                                    // colour for the series row.
                                    if (color == Color.Transparent)
                                    {
                                        int COLOR = ys.SeriesRow % this.SmallMultipleChart.Template.SeriesColors.Count;
                                        color = ct?.SeriesTemplate?.BorderColor ?? this.SmallMultipleChart.Template.SeriesColors[COLOR];
                                    }
                                }

                                string image = null;
                                if (FillCircles)
                                {
                                    // A border is drawn only when the series has a visible one: a
                                    // non-transparent colour, a positive width and a dash style
                                    // other than None.
                                    if (ys.Series.BorderColor != Color.Transparent && ys.Series.BorderWidth > 0 && ys.Series.BorderDashStyle != Borders.BorderStyles.None)
                                    {
                                        image = SmallMultipleChartController.DrawCircleWithBorder(color, realSize, ys.Series.BorderColor, ys.Series.BorderWidth, ys.Series.BorderDashStyle);
                                    }
                                    else
                                    {
                                        image = SmallMultipleChartController.DrawCircle(color, realSize);
                                    }
                                }
                                else
                                {
                                    // The ring is sized by Z, but its stroke comes from
                                    // borderWidth rather than the series border.
                                    image = SmallMultipleChartController.DrawRing(color, realSize, borderWidth);
                                }

                                p.MarkerImage = image;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// These four accessors let FormatMapPoints pick Y or Z ranges and values through
        /// delegates, so one loop serves both cases.
        /// </summary>
        private static TalmeVio.Model.MinMax GetYMinMax(ChartAreaInfo area)
        {
            return new TalmeVio.Model.MinMax(area.YMinimum, area.YMaximum);
        }

        private static TalmeVio.Model.MinMax GetZMinMax(ChartAreaInfo area)
        {
            return new TalmeVio.Model.MinMax(area.ZMinimum, area.ZMaximum);
        }

        private static double?[] GetYValues(IYSmallMultipleSeries series)
        {
            return series.YValues;
        }

        private static double?[] GetZValues(IYSmallMultipleSeries series)
        {
            // Gives null for series without Z values. FormatMapPoints skips those series.
            return (series as IZSmallMultipleSeries)?.ZValues;
        }

        /// <summary>
        /// Updates the point colour for a map based on the value in the
        /// appropriate serie (Y or Z).
        /// </summary>
        private void FormatMapPoints()
        {
            // First populate the Y min max values.
            PopulateYMinMax();

            // Only proceed if required
            if (!this.SmallMultipleChart.JsOptions.HasMapColors && !this.SmallMultipleChart.HasZColors)
            {
                // PopulateYMinMax has already run by this point, so the per-area Y ranges are
                // stored even when no map colouring is done.
                return;
            }

            Func<ChartAreaInfo, TalmeVio.Model.MinMax> getMinMax;
            Func<IYSmallMultipleSeries, double?[]> getValues;

            // When map colours and Z colours are both enabled, map colours win and the Y values
            // drive the gradient.
            if (this.SmallMultipleChart.JsOptions.HasMapColors)
            {
                getMinMax = new Func<ChartAreaInfo, TalmeVio.Model.MinMax>(GetYMinMax);
                getValues = new Func<IYSmallMultipleSeries, double?[]>(GetYValues);
            }
            else
            {
                getMinMax = new Func<ChartAreaInfo, TalmeVio.Model.MinMax>(GetZMinMax);
                getValues = new Func<IYSmallMultipleSeries, double?[]>(GetZValues);
            }

            // Get the range of Y or Z data values
            double min = Double.MaxValue, max = Double.MinValue;
            // Merges the chosen Y or Z range across all chart areas when ranges are not kept per
            // chart.
            if (!SmallMultipleChart.ZValueMinMaxPerChart)
            {
                foreach (var info in SmallMultipleChart.ChartAreaInfos.Values)
                {
                    TalmeVio.Model.MinMax mm = getMinMax(info);
                    min = Math.Min(min, mm.Min);
                    max = Math.Max(max, mm.Max);
                }
            }

            // Adjust the point color
            foreach (var s in this.Chart.Series)
            {
                IYSmallMultipleSeries ys = s as IYSmallMultipleSeries;
                if (ys.SeriesType == SeriesTypes.Data)
                {
                    double zMinimum, zMaximum;
                    if (SmallMultipleChart.ZValueMinMaxPerChart)
                    {
                        // Per-chart mode reads the range of this series' own area. The
                        // zMinimum/zMaximum names hold Y bounds too when the Y delegates are in
                        // use.
                        ChartAreaInfo info = SmallMultipleChart.ChartAreaInfos[new Point(ys.ChartAreaPage, ys.ChartAreaSection)];
                        var mm = getMinMax(info);
                        zMinimum = mm.Min;
                        zMaximum = mm.Max;
                    }
                    else
                    {
                        zMinimum = min;
                        zMaximum = max;
                    }

                    double?[] values = getValues(ys);
                    // A null array, from GetZValues on a series without Z values, leaves that
                    // series uncoloured.
                    if (values != null)
                    {
                        for (int i = 0; i < values.Length; i++)
                        {
                            DataPoint p = ys.Series.Points[i];
                            double? value = values[i];

                            // A null value gets NullColor. Other values are placed on the chart's
                            // value gradient between the chosen bounds.
                            Color color = value.HasValue ? ColorGenerator.InterpolateColor(zMinimum, zMaximum, value.Value, this.SmallMultipleChart.ValueColorGradient) : NullColor;

                            p.Color = p.BorderColor = p.MarkerColor = p.MarkerBorderColor = color;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates results in the per chart area Y minimum and maximum
        /// values with the minimum and maximum of the Y values in the data.
        /// </summary>
        private void PopulateYMinMax()
        {
            // Collects one MinMax per chart area, keyed by (page, section), across all data series
            // drawn in that area.
            Dictionary<Point, TalmeVio.Model.MinMax> results = new Dictionary<Point, TalmeVio.Model.MinMax>();

            foreach (var s in this.Chart.Series)
            {
                var ys = s as IYSmallMultipleSeries;
                if (ys.SeriesType == SeriesTypes.Data)
                {
                    TalmeVio.Model.MinMax mm;
                    Point p = new Point(ys.ChartAreaPage, ys.ChartAreaSection);

                    // The first series seen in an area creates its accumulator. Later series in
                    // the same area extend it.
                    if (!results.TryGetValue(p, out mm))
                    {
                        mm = new TalmeVio.Model.MinMax();
                        results.Add(p, mm);
                    }

                    // Without an animation axis, the plain Y values are scanned and nulls are
                    // skipped.
                    if (!SmallMultipleChart.AxisDefined(SmallMultipleChart.AnimationAxis))
                    {
                        for (int i = 0; i < ys.YValues.Length; ++i)
                        {
                            if (ys.YValues[i].HasValue)
                            {
                                mm.Update(ys.YValues[i].Value);
                            }
                        }
                    }
                    else
                    {
                        // With an animation axis, the series holds one Y array per frame, and the
                        // range covers every frame. Example: frames {1, 5} and {3, null} give Min
                        // 1 and Max 5.
                        var animatedSeries = ys as IAnimatedSeries;
                        for (int i = 0; i < animatedSeries.YValues.Length; i++)
                        {
                            double?[] values = animatedSeries.YValues[i];
                            for (int j = 0; j < values.Length; j++)
                            {
                                if (values[j].HasValue)
                                {
                                    mm.Update(values[j].Value);
                                }
                            }
                        }
                    }
                }
            }

            // Save the results in the appropriate map chart info
            foreach (var pair in results)
            {
                // Only areas that contain at least one data series are written. Other chart area
                // infos keep their earlier Y bounds.
                var info = this.SmallMultipleChart.ChartAreaInfos[pair.Key];
                info.YMinimum = pair.Value.Min;
                info.YMaximum = pair.Value.Max;
            }
        }

        /// <summary>
        /// For data series whose chart type draws nothing when it has only one point, gives the
        /// first point a marker so it can be seen. Series with no points are filtered out.
        /// </summary>
        private void FormatLinesToPoints()
        {
            foreach (var s in this.Chart.Series.OfType<IAutoScaleSeries>()
                .Where(s => s.SeriesType == SeriesTypes.Data && Chart.IsSeriesBlankForOnePoint(s.Series.ChartType) && s.Series.Points.Count > 0))
            {
                DataPoint d = s.Series.Points[0];
                // Only unset marker settings are filled in: no style becomes a circle, size 0
                // becomes 5, and a fully transparent marker colour takes the point colour.
                // Explicit settings are kept.
                if (d.MarkerStyle == MarkerStyle.None) d.MarkerStyle = MarkerStyle.Circle;
                if (d.MarkerSize == 0) d.MarkerSize = 5;
                if (d.MarkerColor.A == 0) d.MarkerColor = d.Color;
            }
        }

        private void SetAxisLabels()
        {
            // Custom axis labels are set only for bump charts. Every other chart type is left
            // unchanged.
            if (this.SmallMultipleChart.CustomChartType == CustomChartTypes.Bump)
            {
                this.SetBumpAxisLabels();
            }
        }

        /// <summary>
        /// Puts series names as labels on both Y axes of each bump chart area: a series' starting
        /// rank on AxisY and its final rank on AxisY2. It then lines Y2 up with Y.
        /// </summary>
        private void SetBumpAxisLabels()
        {
            if (this.Chart.Series.Count == 0)
            {
                return;
            }

            // get the axis labels
            var axisLabels = this.GetBumpChartLabels();

            // The rank count is read from the first series' point count and becomes the upper
            // bound of the X2 axis.
            int numberOfRanks = this.Chart.Series[0].Points.Count;

            foreach (var axisLabel in axisLabels)
            {
                // The dictionary key is the chart area name built by GetChartAreaName, so it
                // indexes ChartAreas directly.
                ChartArea chartArea = this.Chart.ChartAreas[axisLabel.Key];

                // main y axis first
                this.SetBumpAxisLabels(chartArea.AxisY, axisLabel.Value.Item1);

                // Setup the second y axis.
                this.SetBumpAxisLabels(chartArea.AxisY2, axisLabel.Value.Item2);

                // Setup the setting for the 2nd y axis
                chartArea.AxisY2.Enabled = AxisEnabled.True;
                // Y2 copies the direction, bounds and interval of Y, so each rank label on the
                // right sits beside the matching rank on the left.
                chartArea.AxisY2.IsReversed = chartArea.AxisY.IsReversed;
                chartArea.AxisY2.Minimum = chartArea.AxisY.Minimum;
                chartArea.AxisY2.Maximum = chartArea.AxisY.Maximum;
                chartArea.AxisY2.Interval = chartArea.AxisY.Interval;
                // Both Y axes cross at Y2's maximum.
                chartArea.AxisY.Crossing = chartArea.AxisY2.Crossing = chartArea.AxisY2.Maximum;

                // Setup the settings for the X2 axis
                chartArea.AxisX2.IsMarksNextToAxis = false;
                // X2 spans 1 to the number of ranks.
                chartArea.AxisX2.Minimum = 1;
                chartArea.AxisX2.Maximum = numberOfRanks;
            }
        }

        /// <summary>
        /// For each chart area name, returns two maps: first-point Y value to series row (left
        /// labels) and last-point Y value to series row (right labels). Example: row 2 starting at
        /// rank 1 and ending at rank 3 adds Item1[1] = 2 and Item2[3] = 2.
        /// </summary>
        public Dictionary<string, Tuple<Dictionary<double, int>, Dictionary<double, int>>> GetBumpChartLabels()
        {
            Dictionary<string, Tuple<Dictionary<double, int>, Dictionary<double, int>>> results = new Dictionary<string, Tuple<Dictionary<double, int>, Dictionary<double, int>>>();
            foreach (Series series in this.Chart.Series)
            {
                IYSmallMultipleSeries ys = series as IYSmallMultipleSeries;
                if (ys.SeriesType == SeriesTypes.Data)
                {
                    // The series name encodes chart area, section and row. The row is what later
                    // indexes SeriesNames.
                    SmallMultipleChart.ParseSeriesName(ys.Series.Name, out int chartArea, out int section, out int row);

                    double firstRankLabel = ys.Series.Points[0].YValues[0];
                    double lastRankLabel = ys.Series.Points[ys.Series.Points.Count - 1].YValues[0];

                    string chartAreaName = SmallMultipleChart.GetChartAreaName(chartArea, section);

                    // The pair of maps is created the first time a series from that chart area is
                    // seen.
                    if (!results.TryGetValue(chartAreaName, out Tuple<Dictionary<double, int>, Dictionary<double, int>> tuple))
                    {
                        tuple = Tuple.Create(new Dictionary<double, int>(), new Dictionary<double, int>());
                        results.Add(chartAreaName, tuple);
                    }

                    // Without series names there is nothing to show, so the area's maps stay
                    // empty.
                    if (SmallMultipleChart.SeriesNames.Count != 0)
                    {
                        // When two series share a rank, the first one keeps the label and later
                        // duplicates are ignored.
                        if (!tuple.Item1.ContainsKey(firstRankLabel))
                        {
                            tuple.Item1.Add(firstRankLabel, row);
                        }

                        if (!tuple.Item2.ContainsKey(lastRankLabel))
                        {
                            tuple.Item2.Add(lastRankLabel, row);
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Each label covers rank ±0.5 so it is centred on the rank value. For example, rank 3
        /// spans 2.5 to 3.5. The series row is stored in Tag.
        /// </summary>
        private void SetBumpAxisLabels(Axis ax, Dictionary<double, int> labels)
        {
            foreach (var label in labels)
            {
                ax.CustomLabels.Add(label.Key - 0.5, label.Key + 0.5, this.SmallMultipleChart.SeriesNames[label.Value]).Tag = label.Value;
            }
        }

        private string GetAxisNumberFormat(AxisName axisName)
        {
            // Reads the format from the first chart area only. The result is null when there are
            // no chart areas.
            return this.Chart.ChartAreas.FirstOrDefault()?.GetAxis(axisName).LabelStyle.Format;
        }

        /// <summary>
        /// Fills empty axis label formats. Under common scaling, one format taken from the first
        /// area is used everywhere. Otherwise each area gets its own format. Formats that are
        /// already set are never replaced.
        /// </summary>
        private void SetAxisNumberFormats(DataEngine de, AxisName axisName)
        {
            string defaultNumberFormat = GetAxisDefaultNumberFormat(de, axisName);
            // X and X2 follow the common X scaling setting. Every other axis follows the common Y
            // setting.
            bool axisScalingSettingOnAllCharts = (axisName == AxisName.X || axisName == AxisName.X2) ? SmallMultipleChart.CommonScaleXAxes : SmallMultipleChart.CommonScaleYAxes;
            // With common scaling and no default format there is nothing to apply, so the loop is
            // skipped.
            if (defaultNumberFormat != null || !axisScalingSettingOnAllCharts)
            {
                foreach (ChartArea chartArea in this.Chart.ChartAreas)
                {
                    string numberFormat = axisScalingSettingOnAllCharts ? defaultNumberFormat : GetAxisDefaultNumberFormat(de, axisName, chartArea);
                    if (numberFormat != null)
                    {
                        Axis axis = chartArea.GetAxis(axisName);
                        if (string.IsNullOrWhiteSpace(axis.LabelStyle.Format))
                        {
                            axis.LabelStyle.Format = numberFormat;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when there are no areas or series, because the overload it calls reads
        /// Series[0].
        /// </summary>
        private string GetAxisDefaultNumberFormat(DataEngine de, AxisName axisName)
        {
            if (this.Chart.ChartAreas.Count == 0 || this.Chart.Series.Count == 0)
            {
                return null;
            }

            return GetAxisDefaultNumberFormat(de, axisName, this.Chart.ChartAreas[0]);
        }

        private string GetAxisDefaultNumberFormat(DataEngine de, AxisName axisName, ChartArea chartArea)
        {
            // The value type comes from the first series. Any axis name other than X, Y or Y2
            // throws ArgumentException.
            var valueType = axisName switch
            {
                AxisName.X => this.Chart.Series[0].XValueType,
                AxisName.Y or AxisName.Y2 => this.Chart.Series[0].YValueType,
                _ => throw new ArgumentException("Invalid AxisName"),
            };

            // Only Double axes get a number format. Every other value type returns null.
            if (valueType != ChartValueType.Double)
            {
                return null;
            }
            return GetDefaultNumberFormat(de, axisName, chartArea);
        }

        /// <summary>
        /// Finds the measure that feeds the axis and asks for its format. If none is found, a
        /// format is derived from the area's scale.
        /// </summary>
        private string GetDefaultNumberFormat(DataEngine de, AxisName axisName, ChartArea chartArea)
        {
            string measure = null;
            if (this.SmallMultipleChart.DataSourceType == Model.DataSourceTypes.Cube)
            {
                measure = GetMeasure(de, axisName);
            }
            else
            {
                // For non-cube sources, the Y axes read measure column 0 and the X axis reads
                // column 1. The measure stays null when that column does not exist.
                int measureIndex = (axisName == AxisName.Y || axisName == AxisName.Y2) ? 0 : 1;
                if (this.SmallMultipleChart.MeasureColumns != null && this.SmallMultipleChart.MeasureColumns.Count > measureIndex)
                {
                    measure = this.SmallMultipleChart.MeasureColumns[measureIndex].FieldName.Value;
                }
            }

            // Passing false means a format found on the source itself counts only when
            // UseCubeFormats is set.
            string numberFormat = GetNumberFormat(de, measure, false);
            if (numberFormat != null)
            {
                return numberFormat;
            }
            return GetDefaultNumberFormatFromScale(axisName, chartArea);
        }

        /// <summary>
        /// Resolves a .NET number format for a measure. It first finds the source format (the cube
        /// measure's format, or the first data cell of a pivot view column). That format is
        /// returned if UseCubeFormats is set. Otherwise a matching slice highlight format wins, and
        /// the source format is the last fallback only when defaultToCubeFormat is true.
        /// </summary>
        internal string GetNumberFormat(DataEngine de, string measure, bool defaultToCubeFormat)
        {
            string measurehier;
            Connection conn = null;
            string numberFormat = null;

            if (this.SmallMultipleChart.DataSourceType == Model.DataSourceTypes.Cube)
            {
                if (measure != null)
                {
                    numberFormat = GetMeasureNumberFormat(de, measure);
                }
                measurehier = this.SmallMultipleChart.Report.MeasuresHierarchyUniqueName;
                conn = this.SmallMultipleChart.Report.Connection;
            }
            else
            {
                // Non-cube sources use the "Measures" hierarchy name and no connection for the
                // slice highlight lookup.
                measurehier = "Measures";
                if (measure != null && this.SmallMultipleChart.DataSourceType == Model.DataSourceTypes.PivotViewSource && this.SmallMultipleChart.QueryColumns != null)
                {
                    int colIndex = this.SmallMultipleChart.QueryColumns.FindIndex((rc) => rc.FieldName == measure);
                    if (colIndex != -1)
                    {
                        // The first data row is row 1 when DataRangeHasHeaders is anything other
                        // than false, and row 0 otherwise. The cell's Excel format is converted
                        // for the workbook culture.
                        numberFormat = NumberFormatConvertor.ConvertExcelFormatStringToDotNet(
                            this.SmallMultipleChart.DataRange[(this.SmallMultipleChart.DataRangeHasHeaders != false) ? 1 : 0, colIndex].NumberFormat,
                            Workbook.CurrentCulture
                        );
                    }
                }
            }

            if (this.SmallMultipleChart.UseCubeFormats && numberFormat != null)
            {
                return numberFormat;
            }

            if (!string.IsNullOrEmpty(measure))
            {
                GridSliceHighlight sliceHighlight = GetMeasureSliceHighlight(de, measure, measurehier, conn);
                // The slice highlight format is used only when it is non-empty. It is converted
                // from Excel syntax the same way.
                if (sliceHighlight?.DataFormat != null && !string.IsNullOrEmpty(sliceHighlight.DataFormat.NumberFormat))
                {
                    return NumberFormatConvertor.ConvertExcelFormatStringToDotNet(sliceHighlight.DataFormat.NumberFormat, Workbook.CurrentCulture);
                }
            }

            if (defaultToCubeFormat)
            {
                return numberFormat;
            }
            return null;
        }

        /// <summary>
        /// Returns the raw Excel format string of the axis measure's slice highlight, without
        /// converting it. It always uses the report's measures hierarchy and connection.
        /// </summary>
        internal string GetExcelNumberFormat(DataEngine de, AxisName axisName)
        {
            string measure = GetMeasure(de, axisName);
            if (measure == null)
            {
                return null;
            }

            string measurehier = this.SmallMultipleChart.Report.MeasuresHierarchyUniqueName;
            Connection conn = this.SmallMultipleChart.Report.Connection;

            GridSliceHighlight sliceHighlight = GetMeasureSliceHighlight(de, measure, measurehier, conn);
            return sliceHighlight?.DataFormat?.NumberFormat;
        }

        /// <summary>
        /// Looks for a slice highlight that matches the chart title first, then falls back to the
        /// shared "SmallMultiples" entry. It passes the measure and hierarchy as single-item
        /// overrides.
        /// </summary>
        private GridSliceHighlight GetMeasureSliceHighlight(DataEngine de, string measure, string measurehier, Connection conn)
        {
            string[] hibOverride = { measurehier };
            string[] measureOverride = { measure };

            GridSliceHighlight sliceHighlight = Workbook.GridFormats.GetSliceHighlightBestMatch(this.SmallMultipleChart.Title, hibOverride, measureOverride, de, conn);
            if (sliceHighlight == null)
            {
                sliceHighlight = Workbook.GridFormats.GetSliceHighlightBestMatch("SmallMultiples", hibOverride, measureOverride, de, conn);
            }
            return sliceHighlight;
        }
    }
}
