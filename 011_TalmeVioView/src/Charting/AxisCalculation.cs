/*
 * Computes automatic minimum, maximum and interval values for a chart's axes from the data of its
 * series. Series are first grouped into SeriesCalculation objects by axis types and chart type,
 * and each axis is then scaled from the matching groups. Scaling is retried with a smaller scale
 * factor until the labels fit the plot area. The scale found for the first chart area's axis is
 * written to the same axis in every chart area passed in, while each area keeps its own raw data
 * range. Y axes also get a crossing point, and subclasses can change how series are grouped and
 * calculated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using TalmeVio.Core.Interop;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.View.Charting;

namespace TalmeVio.View.Charting
{
    /// <summary>
    /// Handles the process of setting/removing the maximum and minimum scale values for an area.
    /// </summary>
    public class AxisCalculation
    {
        #region Member variables
        /// <summary>
        /// Series groups built by AddSeries and read by every min/max and series-type check.
        /// </summary>
        protected List<SeriesCalculation> _seriesCalculation;
        private DisplayBlanksType _displayBlanksAs;
        private Chart _chart;
        private ChartTemplate _template;
        /// <summary>
        /// Size used to judge whether axis labels fit; SizeF.Empty turns the label-fit check off,
        /// so the first computed scale is kept.
        /// </summary>
        private SizeF _plotArea;
        #endregion

        /// <summary>
        /// Per-axis switches read by FixupAutoScale; all four start true, and setting one to false
        /// leaves that axis untouched.
        /// </summary>
        public Dictionary<AxisName, bool> AxesToCalculate { get; private set; }

        #region Constructor
        public AxisCalculation(Chart chart, ChartTemplate template, SizeF plotArea)
        {
            _chart = chart;
            _template = template;
            _plotArea = plotArea;
            _seriesCalculation = new List<SeriesCalculation>();
            AxesToCalculate = new Dictionary<AxisName, bool>();
            AxesToCalculate[AxisName.Y] = AxesToCalculate[AxisName.X] = AxesToCalculate[AxisName.Y2] = AxesToCalculate[AxisName.X2] = true;    
        }
        #endregion

        /// <summary>
        /// Scales only the first chart area, using every series that is not excluded from
        /// autoscaling.
        /// </summary>
        public void FixupAutoScale()
        {

            if (_chart.ChartAreas.Count == 0) return;
            FixupAutoScale(_chart.ChartAreas[0], null, false);
        }
        /// <summary>
        /// Uses the first area's axes to compute one scale, then writes it to every area in the
        /// chart; series are not filtered by area.
        /// </summary>
        public void FixupAutoScaleAll()
        {
            if (_chart.ChartAreas.Count == 0) return;
            FixupAutoScale(_chart.ChartAreas[0], _chart.ChartAreas, true);
        }
        /// <summary>
        /// Scales the given areas together using only series whose ChartArea name is one of theirs;
        /// the sequence must hold at least one area, since First throws on an empty sequence.
        /// </summary>
        public void FixupAutoScaleAll(IEnumerable<ChartArea> chartAreas)
        {
            FixupAutoScale(chartAreas.First(), chartAreas, false);
        }

        private void FixupAutoScale(ChartArea chartArea, IEnumerable<ChartArea> chartAreas,bool isAllChartAreas)
        {
            // A null name set means no filtering, either because only one area is scaled or
            // because the whole chart is.
            HashSet<string> chartAreaNames = (chartAreas == null || isAllChartAreas) ? null : new HashSet<string>(chartAreas.Select(ca => ca.Name));

            foreach (var s in _chart.Series) 
            {
                // The explicit cast throws if a series does not implement IAutoScaleSeries.
                var ser = (IAutoScaleSeries)s;
                if (ser.IgnoreForAutoScaling) continue;
                if (chartAreaNames == null || chartAreaNames.Contains(ser.Series.ChartArea))
                    AddSeries(ser);
            }

            // Axes are handled in the order Y, X, Y2, X2, and Y axes also get a crossing position
            // after scaling.
            if (AxesToCalculate[AxisName.Y])
            {
                AutoScaleAxis(chartArea.AxisY, chartAreas);
                SetAxisPosition(chartArea.AxisY, chartAreas);
            }

            if (AxesToCalculate[AxisName.X])
            {
                AutoScaleAxis(chartArea.AxisX, chartAreas);
                if (HasSeriesType(SeriesChartType.Bar) || HasSeriesType(SeriesChartType.Column) || HasSeriesType(SeriesChartType.RangeBar))
                {
                    // For bar, column or range bar groups, an X range spanning zero with no
                    // crossing set is crossed at zero, e.g. -3..8 crosses at 0; with explicit
                    // areas, every area gets the same crossing.
                    if (Double.IsNaN(chartArea.AxisX.Crossing) && chartArea.AxisX.Minimum < 0 && chartArea.AxisX.Maximum > 0)
                    {
                        if (chartAreas != null)
                        {
                            foreach (ChartArea ca in chartAreas)
                                ca.AxisX.Crossing = 0.0;
                        }
                        else
                            chartArea.AxisX.Crossing = 0.0;
                    }
                }
            }
            if (AxesToCalculate[AxisName.Y2])
            {
                AutoScaleAxis(chartArea.AxisY2, chartAreas);
                SetAxisPosition(chartArea.AxisY2, chartAreas);
            }
            if (AxesToCalculate[AxisName.X2])
            {
                AutoScaleAxis(chartArea.AxisX2, chartAreas);
            }
        }

        /// <summary>
        /// Applies the crossing rule to the matching axis of each given area, or to the single axis
        /// when no areas are given.
        /// </summary>
        private void SetAxisPosition(Axis axis, IEnumerable<ChartArea> chartAreas)
        {
            if (chartAreas != null)
            {
                foreach (ChartArea ca in chartAreas)
                    SetAxisPosition(ca.GetAxis(axis.Type));
            }
            else
                SetAxisPosition(axis);
        }
        private void SetAxisPosition(Axis axis)
        {
            // Stacked charts and axes with an explicit crossing are left alone. Otherwise a range
            // spanning zero crosses at 0 (-5..10 gives 0), an all-nonpositive range crosses at its
            // maximum (-20..-2 gives -2), and any other range crosses at its minimum (3..9 gives
            // 3).
            if (_chart.IsStacked || !Double.IsNaN(axis.Crossing)) return;
            if (axis.Minimum < 0 && axis.Maximum > 0)
                axis.Crossing = 0;
            else if (axis.Maximum <= 0)
                axis.Crossing = axis.Maximum;
            else
                axis.Crossing = axis.Minimum;
        }

        #region Autoscale functions for each direction
        /// <summary>
        /// Disabled axes are skipped. The scale is computed once from this axis and adjusted by
        /// CheckMinMax and CheckInterval. It is then written to the same axis type in each given
        /// area, and each area receives its own raw range, or null if it had no data.
        /// </summary>
        private void AutoScaleAxis(Axis axis, IEnumerable<ChartArea> chartAreas)
        {
            if (axis.Enabled != AxisEnabled.False)
            {
                MinMax scaleMinMax;
                double scaleInterval;
                Dictionary<string, MinMax> minMaxByArea;
                if (GetAxisAutoScale(axis, out scaleMinMax, out scaleInterval, out minMaxByArea))
                {
                    CheckMinMax(axis, scaleMinMax);
                    CheckInterval(scaleMinMax, ref scaleInterval);
                    if (chartAreas != null)
                    {
                        foreach (ChartArea ca in chartAreas)
                        {
                            MinMax areaMinMax;
                            minMaxByArea.TryGetValue(ca.Name, out areaMinMax); // if not exists pass null
                            AutoScaleAxis(ca.GetAxis(axis.Type), scaleMinMax, scaleInterval, areaMinMax);
                        }
                    }
                    else
                    {
                        // With no area list, the first entry in the per-area raw ranges supplies
                        // this axis's data range.
                        MinMax areaMinMax = minMaxByArea.Values.FirstOrDefault();
                        AutoScaleAxis(axis, scaleMinMax, scaleInterval, areaMinMax);
                    }
                }
            }
        }

        /// <summary>
        /// When the template asks for it, stretches the range to include zero: 5..20 becomes 0..20
        /// and -20..-5 becomes -20..0. The MinMax is changed in place, so the caller's scale sees
        /// the change.
        /// </summary>
        protected virtual void CheckMinMax(Axis axis, MinMax m)
        {
            if (_template.ChartArea.Axes[axis.Type].MinMaxTrySetToZero)
            {
                if (m.Min > 0)
                    m.Min = 0;
                else if (m.Max < 0)
                    m.Max = 0;
            }
        }

        /// <summary>
        /// Hook for subclasses to adjust the chosen interval; the base keeps it unchanged.
        /// </summary>
        protected virtual void CheckInterval(MinMax m, ref double Interval)
        {
            
        }

        /// <summary>
        /// An empty or inverted range, or a zero interval, falls back to 0..1 with interval 1, so
        /// the axis always ends up with a usable scale.
        /// </summary>
        void AutoScaleAxis(Axis axis, MinMax m, double Interval, MinMax areaMinMax)
        {
            if (m.Min < m.Max && Interval != 0)
            {
                axis.Minimum = m.Min;
                axis.Maximum = m.Max;
                SetIntervals(axis, Interval);
            }
            else
            {
                axis.Minimum = 0;
                axis.Maximum = 1;
                SetIntervals(axis, 1);
            }
            // store the raw values so they can be used to calculate bubble sizes, etc.
            axis.DataMinimum = areaMinMax?.Min;
            axis.DataMaximum = areaMinMax?.Max;
        }

        /// <summary>
        /// Keeps the label, major grid and major tick intervals equal to the axis interval, writing
        /// each one only when it differs.
        /// </summary>
        protected virtual void SetIntervals(Axis axis, double Interval)
        {
            axis.Interval = Interval;
            if (axis.LabelStyle.Interval != Interval)
                axis.LabelStyle.Interval = Interval;
            if (axis.MajorGrid.Interval != Interval)
                axis.MajorGrid.Interval = Interval;
            if (axis.MajorTickMark.Interval != Interval)
                axis.MajorTickMark.Interval = Interval;
        }

        /// <summary>
        /// Adds the series to the first existing group that accepts it. Otherwise a new group is
        /// created, tagged with the series' axis types and unique-X flag, and appended, so later
        /// series of the same kind join it.
        /// </summary>
        private void AddSeries(IAutoScaleSeries ser)
        {
            var calc = _seriesCalculation.FirstOrDefault(calc =>
                UseSeriesCalculationForSeries(calc, ser) );
            if (calc != null)
                calc.AddSeries(ser, _displayBlanksAs);
            else
            {
                var c = CreateSeriesCalculation(ser);
                c.XAxisType = ser.Series.XAxisType;
                c.YAxisType = ser.Series.YAxisType;
                c.HasUniqueXValues = ser.HasUniqueXValues;
                c.AddSeries(ser, _displayBlanksAs);
                _seriesCalculation.Add(c);
            }
        }

        /// <summary>
        /// Series share a group only when the X and Y axis types, the chart type and TypeEx all
        /// match.
        /// </summary>
        protected virtual bool UseSeriesCalculationForSeries(SeriesCalculation calc, IAutoScaleSeries ser)
        {
          return ser.Series.YAxisType == calc.YAxisType &&
              ser.Series.XAxisType == calc.XAxisType &&
              ser.Series.ChartType == calc.Type &&
              ser.TypeEx == calc.TypeEx;
        }

        protected virtual SeriesCalculation CreateSeriesCalculation(IAutoScaleSeries ser)
        {
            return SeriesCalculation.Create(ser.Series.ChartType, ser.TypeEx);
        }
        #endregion

        #region Auto scale calcs
        /// <summary>
        /// Default scale factors passed to the series calculations when none is set. Ranges that
        /// span zero start with 11 and others with 10, and GetAxisAutoScale lowers the factor by
        /// one on each retry.
        /// </summary>
        private const double maxFactor=10;
        private const double maxPosNegFactor = 11;
        /// <summary>
        /// Calculate the axis min and max and the unit scale
        /// </summary>
        /// <param name="axis">Axis to calculate</param>
        /// <param name="factor">The scale factor, if it is +ve/-ve then it will be used. If the value is nan, a default will be used then it will be updated to the default. </param>
        /// <param name="scaleunit">The Unit or interval which will ensure the axis will display at least two labels</param>
        /// <param name="minMaxByArea">If not null, on return contains the raw minmax for the axis for each chart area within the chart.
        /// The key is ChartArea.Name</param>
        private MinMax GetAxisMinMax(Axis axis, ref double factor, out double scaleunit, out Dictionary<string, MinMax> minMaxByArea)
        {
            // X and Y use primary groups and X2 and Y2 use secondary ones, chosen by each group's
            // Y axis type. Each matching group's range is merged into m, and explicit axis Minimum
            // and Maximum then override it. d is recomputed from the merged range on each pass, so
            // the result covers all matching groups as rounded by the last one.
            AxisType a;
            MinMax m=null;
            MinMax d=null;
            double s;
            scaleunit = 0;
            minMaxByArea = null;
            if ((axis.Type == AxisName.X) || (axis.Type == AxisName.Y))
                a = AxisType.Primary;
            else
                a = AxisType.Secondary;

            foreach (SeriesCalculation calc in _seriesCalculation)
            {
                if ((calc.YAxisType == a) && ((axis.Type == AxisName.Y) || (axis.Type == AxisName.Y2)) ||
                  ((calc.YAxisType == a) && ((axis.Type == AxisName.X) || (axis.Type == AxisName.X2))))
                {
                    MinMax newMinMax = calc.GetMinMax(axis, _displayBlanksAs);
                    Dictionary<string, MinMax> newMinMaxByArea = calc.GetMinMaxByArea(axis, _displayBlanksAs);
                    if (m == null)
                    {
                        m = newMinMax;
                        minMaxByArea = newMinMaxByArea;
                    }
                    else
                    {
                        m.Update(newMinMax);
                        Update(minMaxByArea, newMinMaxByArea);
                    }
                    if (m != null)
                    {
                        bool minIsSet = false;
                        bool maxIsSet = false;
                        // A set axis Minimum or Maximum (not NaN) replaces the data value and is
                        // marked as fixed.
                        if (!Double.IsNaN(axis.Minimum))
                        {
                            m.Min = axis.Minimum;
                            minIsSet = true;
                        }
                        if (!Double.IsNaN(axis.Maximum))
                        {
                            m.Max = axis.Maximum;
                            maxIsSet = true;
                        }
                        // check we did not get cross over min/max values 
                        if (m.Max < m.Min)
                            m.Min = m.Max;
                        // When only the minimum is fixed and there is no room above it, max
                        // becomes 1 for a zero min and twice the min otherwise.
                        if (minIsSet && !maxIsSet && m.Min >= m.Max)
                        {
                            if (m.Min == 0)
                                m.Max = 1;
                            else
                                m.Max = 2 * m.Min;
                            maxIsSet = true;
                        }
                        else if (maxIsSet && !minIsSet && m.Max <= m.Min)
                        {
                            // When only the maximum is fixed and there is no room below it, a
                            // positive max gets min 0, a negative max gets twice its value, and
                            // zero gets -1. For example, a max fixed at 0 over data from 5 upward
                            // first pulls min down to 0, then sets it to -1, giving -1..0.
                            if (m.Max > 0)
                                m.Min = 0;
                            else if (m.Max < 0)
                                m.Min = 2 * m.Max;
                            else
                                m.Min = -1;
                            minIsSet = true;
                        }

                        if (axis.Type == AxisName.X || axis.Type==AxisName.X2)
                        {
                            if (HasSeriesType(SeriesChartType.Bar) || HasSeriesType(SeriesChartType.Column))
                            {
                                // Bar and column X axes with no range run from 1 to the point
                                // count of this group's X values, e.g. 1..6 for six points.
                                if (m.Min == 0 && m.Max == 0)
                                {
                                    m.Min = 1; //For Bar Type - always start at 1
                                    m.Max = calc._xValues.DataPointCount;
                                }
                            }
                        }

                        // check we did not get min max the same
                        if (m.Min == m.Max)
                        {
                            // A single value is widened to include zero: 0 gives 0..1, -4 gives
                            // -4..0, and 7 gives 0..7.
                            if (m.Min == 0)
                            {
                                m.Min = 0;
                                m.Max = 1;
                            }
                            else if (m.Min < 0)
                                m.Max = 0;
                            else if (m.Min > 0)
                                m.Min = 0;
                        }

                        // The default factor is picked on the first pass only and then kept by the
                        // caller through ref.
                        if (Double.IsNaN(factor))
                        {
                            if (m.Min < 0 && m.Max > 0)
                                factor = maxPosNegFactor;
                            else
                                factor = maxFactor;
                        }

                        // With a zero interval and both ends fixed, the range is kept and only the
                        // major unit is computed. Otherwise the group rounds min and max to an
                        // interval, and it receives NaN to pick its own interval when the axis
                        // interval is 0.
                        if (axis.Interval == 0 & minIsSet & maxIsSet)
                        {
                            //Calcualte scale unit to give least two labels
                            scaleunit = calc.CalculateMajorUnit(m.Min, m.Max, factor);
                            //set to min, max
                            d = m;
                        }
                        else
                        {
                          //Round min and max to interval...
                            d = calc.CalulateScaleMinMax(m.Min, minIsSet, m.Max, maxIsSet, axis.Interval == 0 ? Double.NaN : axis.Interval, factor, out s);
                            scaleunit = s;
                        }
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Merges per-area ranges from src into dest, adding an empty MinMax for any area name that
        /// dest lacks.
        /// </summary>
        private void Update(Dictionary<string, MinMax> dest, Dictionary<string,MinMax> src)
        {
            foreach (var p in src)
            {
                MinMax v;
                if (!dest.TryGetValue(p.Key, out v))
                {
                    v = new MinMax();
                    dest.Add(p.Key, v);
                }
                v.Update(p.Value);
            }
        }
        #endregion

        #region Axis autoscale decsion
        /// <summary>
        /// X axes are only autoscaled when bar or column groups exist or some group has unique X
        /// values; otherwise GetAxisAutoScale returns false and the X axis keeps its settings.
        /// </summary>
        private bool XAxisAutoScale(Axis axis)
        {
            if (HasSeriesType(SeriesChartType.Bar) || HasSeriesType(SeriesChartType.Column) || HasSeriesXAxisUniqueValue())
                return true;/// Autoscale X axis
            return false;
        }
        private bool GetAxisAutoScale(Axis axis, out MinMax scaleMinMax, out double scaleInterval, out Dictionary<string, MinMax> minMaxByArea)
        {
            // Retry loop: factor starts as NaN, so the first pass picks 10 or 11, and each pass
            // then lowers it by one (10, 9, 8...) until the labels fit. A zero interval stops
            // retrying at once, and the count cap ends the loop after at most 102 passes. The
            // result is true only when a range was produced.
            double factor = double.NaN;
            scaleInterval = 0;
            int count = 0;
            scaleMinMax = null;
            minMaxByArea = null;
            do
            {
                if ((axis.Type == AxisName.X || axis.Type == AxisName.X2) && !XAxisAutoScale(axis))
                    return false;
                scaleMinMax = GetAxisMinMax(axis, ref factor, out scaleInterval, out minMaxByArea);
                if (!Double.IsNaN(factor))
                    factor--;
                if (scaleInterval == 0)
                    break;  // just use exisitng axes settings
            } while (count++ <= 100 && !(CheckAxisLabelSize(axis, scaleMinMax, scaleInterval)));
            if (scaleMinMax != null)
                return true;
            else
                return false;
        }

        private bool HasSeriesType(SeriesChartType type)
        {
            foreach (SeriesCalculation calc in _seriesCalculation)
                if (calc.Type == type)
                    return true;
            return false;
        }
        private bool HasSeriesXAxisUniqueValue()
        {
            foreach (SeriesCalculation calc in _seriesCalculation)
                if (calc.HasUniqueXValues)
                    return true;
            return false;
        }
        #endregion

        #region Axis label size checking
        /// <summary>
        /// Measures text on a display device context through GDI. The font is selected in and
        /// measured, then the previous font is restored before the created font handle and the
        /// context are freed, because a font still selected into a context must not be deleted.
        /// </summary>
        private SizeF MeasureTextSize(string text, Font font)
        {
            IntPtr hDC = DllImports.CreateDC("DISPLAY", null, null, IntPtr.Zero);
            DllImports.SIZE sz;
            IntPtr selFont = IntPtr.Zero;
            IntPtr oldFont = IntPtr.Zero;
            try
            {
                selFont = font.ToHfont();
                oldFont = DllImports.SelectObject(hDC, selFont);
                DllImports.GetTextExtentPoint32(hDC, text, text.Length, out sz);
            }
            finally
            {
                if (oldFont != IntPtr.Zero)
                    DllImports.SelectObject(hDC, oldFont);
                if (selFont != IntPtr.Zero)
                    DllImports.DeleteObject(selFont);
                if (hDC != IntPtr.Zero)
                    DllImports.DeleteDC(hDC);
            }
            return new SizeF(sz.cx, sz.cy);
        }
        private bool CheckAxisLabelSize(Axis axis, MinMax minmax, double unit)
        {
            // Hidden labels or an empty plot area pass at once. The local maxFactor here is 1.1
            // and hides the class constant of the same name.
            if (!axis.LabelStyle.Enabled || _plotArea == SizeF.Empty) return true;
            double minFactor = 1.5;
            double maxFactor = 1.1;
            float tempYOffset = 1;
            if (unit != 0)
            {
                // Number of labels the scale yields: 0..100 with unit 10 gives 11, so 10 gaps are
                // checked against the available length.
                double labels = (minmax.Max - minmax.Min) / unit + 1;
                if ((axis.Type == AxisName.Y) || (axis.Type == AxisName.Y2))
                {
                    if (HasSeriesType(SeriesChartType.RangeBar) || HasSeriesType(SeriesChartType.StackedBar) || HasSeriesType(SeriesChartType.Bar))
                    {
                        double width = CalculateMaxLabelWidth(axis, minmax, unit);
                        // When two labels already overflow, the scale is accepted rather than
                        // retried. Example: a width of 40 on a 500-wide plot with 11 labels needs
                        // 40 * 1.5 * 10 = 600, so the check fails and a smaller factor is tried.
                        if (width * 2 > _plotArea.Width)
                            return true;
                        if (width * minFactor * (labels - 1) > _plotArea.Width)
                            return false;
                    }
                    else
                    {
                        // Vertical labels are sized by the height of "1" plus one, with 1.1 times
                        // that per gap.
                        float height = this.MeasureTextSize("1", axis.LabelStyle.Font).Height;
                        height = height + tempYOffset;
                        if (height * 1.1 > _plotArea.Height)
                            return true;
                        if (height * maxFactor * (labels - 1) > _plotArea.Height)
                            return false;
                    }
                }
                else
                {

                    double width = CalculateMaxLabelWidth(axis, minmax, unit);
                    if (width * 2 > _plotArea.Width)
                        return true;
                    if (width * minFactor * (labels - 1) > _plotArea.Width)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Formats each value from Min in steps of unit, up to the integer part of the label count,
        /// and returns the widest measured text.
        /// </summary>
        private float CalculateMaxLabelWidth(Axis axis, MinMax minmax, double unit)
        {
            double labels = (minmax.Max - minmax.Min) / unit + 1;
            float maxWidth = 0;
            for (int i = 0; i <= (int)labels; i++)
            {
                double numValue = minmax.Min + i * unit;
                string textVal;

                if (string.IsNullOrEmpty(axis.LabelStyle.Format))
                {
                    textVal = numValue.ToString();
                }
                else
                {
                    // A .NET custom format containing % multiplies by 100, so the value is divided
                    // first: 50 with "0%" shows as "50%".
                    if (axis.LabelStyle.Format.Contains("%")) numValue /= 100;
                    textVal = numValue.ToString(axis.LabelStyle.Format);
                }
                maxWidth = Math.Max(MeasureTextSize(textVal, axis.LabelStyle.Font).Width, maxWidth);
            }
            return maxWidth;
        }
        #endregion
    }
}
