/*
 * Works out axis auto-scaling for chart series. Each series' values are stored per animation frame
 * and chart area in a Y and an X collection, and GetMinMax or GetMinMaxByArea picks a data range
 * from them by chart type and stacking mode. CalulateScaleMinMax then turns that range into
 * rounded axis bounds and a major unit. Objects come from Create, which runs Initialize after
 * construction; the virtual per-point check then runs once any subclass constructor has set its
 * fields. The outlier subclass can bound values before they are stored.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.SmallMultipleChart;
using TalmeVio.View.Statistics.Analysis;
using Axis = TalmeVio.Model.Charting.Axis;

namespace TalmeVio.View.Charting
{
    // Store calculation values per serializes and take into account interactions between allocated to the same axis
    public class SeriesCalculation
    {
        // Type of graph determines how the data is used for auto scaling
        public SeriesChartType Type { get; private set; }
        /// <summary>
        /// Refines Type (standard, stacked, 100% stack); it takes part in the per-point decision,
        /// the min/max rules and ScaleUpDown.
        /// </summary>
        public SeriesChartTypeEx TypeEx { get; private set; }

        public bool HasUniqueXValues;

        public AxisType YAxisType;
        public AxisType XAxisType;

        /// <summary>
        /// Holds values for every axis not named X or X2; _xValues gets data only when a series
        /// supplies X values.
        /// </summary>
        internal SeriesCalculationFrames _yValues;
        internal SeriesCalculationFrames _xValues;

        /// <summary>
        /// Fixed once in Initialize and passed to both frame collections; true for the stacked,
        /// funnel and bubble types.
        /// </summary>
        private bool _gatherMinMaxPerPoint;


        /// <summary>
        /// The constructor is protected, so this factory (or the subclass one) is the way to get an
        /// object whose frame collections exist.
        /// </summary>
        public static SeriesCalculation Create(SeriesChartType type, SeriesChartTypeEx typeEx)
        {
            SeriesCalculation seriesCalculation = new SeriesCalculation(type, typeEx);
            seriesCalculation.Initialize();

            return seriesCalculation;
        }

        protected SeriesCalculation(SeriesChartType type, SeriesChartTypeEx typeEx)
        {
            Type = type;
            TypeEx = typeEx;
        }

        /// <summary>
        /// Must run before AddSeries; until then _yValues and _xValues are null.
        /// </summary>
        protected void Initialize()
        {
            _gatherMinMaxPerPoint = GetGatherMinMaxPerPoint();
            _yValues = new SeriesCalculationFrames(_gatherMinMaxPerPoint);
            _xValues = new SeriesCalculationFrames(_gatherMinMaxPerPoint);
        }

        /// <summary>
        /// For example Line with TypeEx Stacked returns true, while Column with Standard returns
        /// false.
        /// </summary>
        protected virtual bool GetGatherMinMaxPerPoint()
        {
            switch (Type)
            {
                case SeriesChartType.StackedColumn:
                case SeriesChartType.StackedColumn100:
                case SeriesChartType.StackedBar:
                case SeriesChartType.StackedBar100:
                case SeriesChartType.Funnel:
                case SeriesChartType.Bubble:
                    return true;
                default:
                    return TypeEx == SeriesChartTypeEx.Stacked || TypeEx == SeriesChartTypeEx.HundredPercentStack;
            }
        }

        /// <summary>
        /// Non-animated data goes into frame 0; an animated series puts each effect frame into its
        /// own frame index. The arrays from UpdateValues are stored only in the non-animated
        /// branch. The animated branch reads the frame arrays directly and uses the updated X array
        /// only to decide whether X frames are stored.
        /// </summary>
        public void AddSeries(IAutoScaleSeries series, DisplayBlanksType displayBlanksAs)
        {
            double?[] yValues = series.YValues;
            double?[] xValues = (series as IXYSmallMultipleSeries)?.XValues;

            // Allows an opportunity to modify the data - to supply low high or open close data
            UpdateValues(series, AxisDirection.Y, ref yValues);
            UpdateValues(series, AxisDirection.X, ref xValues);

            if (series is IAnimatedSeries animatedSeries && animatedSeries.YValues != null)
            {
                for (int effectFrame = 0; effectFrame < animatedSeries.YValues.Length; effectFrame++)
                {
                    _yValues.Add(effectFrame, series.Series.ChartArea, animatedSeries.YValues[effectFrame], displayBlanksAs);
                    if (xValues != null)
                    {
                        _xValues.Add(effectFrame, series.Series.ChartArea, animatedSeries.XValues[effectFrame], displayBlanksAs);
                    }
                }
            }
            else
            {
                _yValues.Add(0, series.Series.ChartArea, yValues, displayBlanksAs);
                if (xValues != null)
                {
                    _xValues.Add(0, series.Series.ChartArea, xValues, displayBlanksAs);
                }
            }
        }

        /// <summary>
        /// Hook called once for Y and once for X; the X array may be null. The base leaves the
        /// array as it is, and subclasses may replace it through ref.
        /// </summary>
        protected virtual void UpdateValues(IAutoScaleSeries series, AxisDirection axDir, ref double?[] values)
        {
        }

        /// <summary>
        /// Only X and X2 map to the X collection; every other axis name maps to Y.
        /// </summary>
        private SeriesCalculationFrames GetCalcValuesForAxis(Axis axis)
        {
            SeriesCalculationFrames axisNumbers;

            if (axis.Type == AxisName.X2 || axis.Type == AxisName.X)
            {
                axisNumbers = _xValues;
            }
            else
            {
                axisNumbers = _yValues;
            }

            return axisNumbers;
        }

        /// <summary>
        /// Calculate runs on the chosen frames before the type rules read them.
        /// </summary>
        public MinMax GetMinMax(Axis axis, DisplayBlanksType displayBlanks)
        {
            var calculationValues = GetCalcValuesForAxis(axis);
            calculationValues.Calculate();

            return GetMinMaxForChartType(calculationValues);
        }

        /// <summary>
        /// Returns one range per chart area key in _areas. Unlike GetMinMax it doesn't call
        /// Calculate; each area's values are read as they stand.
        /// </summary>
        public Dictionary<string, MinMax> GetMinMaxByArea(Axis axis, DisplayBlanksType displayBlanks)
        {
            var calculationValues = GetCalcValuesForAxis(axis);

            Dictionary<string, MinMax> results = new Dictionary<string, MinMax>();
            foreach (KeyValuePair<string, Values> calcsValue in calculationValues._areas)
            {
                var minMax = GetMinMaxForChartType(calcsValue.Value);
                results[calcsValue.Key] = minMax;
            }

            return results;
        }


        /// <summary>
        /// The first matching rule wins, so StackedColumn100 and StackedBar100 fall through the
        /// first block to the percentage rules. Types that match no rule use the plain MinMax.
        /// </summary>
        private MinMax GetMinMaxForChartType(Values calculationValues)
        {

            // STACKED SERIES 
            if (IsStackedPositiveAndNegative || Type == SeriesChartType.StackedColumn || Type == SeriesChartType.StackedBar)
            {
                // Mixed signs span from the lowest negative stack to the highest positive one, for
                // example -30 and 50 give (-30, 50). With neither sign present the range is (0,
                // 0).
                if (calculationValues.HasNegative && calculationValues.HasPositive)
                {
                    return new MinMax(calculationValues.NegativeMinMax.Min, calculationValues.PositiveMinMax.Max);
                }

                if (calculationValues.HasPositive)
                {
                    return calculationValues.PositiveMinMax;
                }

                if (calculationValues.HasNegative)
                {
                    return calculationValues.NegativeMinMax;
                }

                return new MinMax(0, 0);
            }

            if (IsStackedAdditive || Type == SeriesChartType.Funnel || (Type == SeriesChartType.Area && TypeEx == SeriesChartTypeEx.Stacked))
            {
                return calculationValues.AdditiveMinMax;
            }

            // PERCENTAGE 100 SERIES
            if (IsStackedPositiveAndNegative100 || Type == SeriesChartType.Bubble || TypeEx == SeriesChartTypeEx.HundredPercentStack || Type == SeriesChartType.StackedColumn100 || Type == SeriesChartType.StackedBar100)
            {
                // The plain min and max only choose the sign case; the bounds written come from
                // the additive or percentage ranges.
                MinMax tmp = new MinMax(calculationValues.MinMax.Min, calculationValues.MinMax.Max);

                // if all values are positive, then scale is (0%, 100%)
                if (tmp.Min >= 0 && tmp.Max >= 0)
                {
                    tmp.Max = 100;
                    // Trace: an additive min of 20 and max of 80 give Min = 20 / 80 * 100 = 25,
                    // with Max 100.
                    tmp.Min = calculationValues.AdditiveMinMax.Min / calculationValues.AdditiveMinMax.Max * 100;
                    return tmp;
                }

                // if all values are negative, then scale is (-100%, 0%)
                if (tmp.Min <= 0 && tmp.Max <= 0)
                {
                    tmp.Min = -100;
                    // Trace: an additive min of -80 and max of -20 give Max = -20 / -80 * 100 =
                    // 25, with Min -100.
                    tmp.Max = calculationValues.AdditiveMinMax.Max / calculationValues.AdditiveMinMax.Min * 100;
                    return tmp;
                }

                // else scale is (-100%, 100%)
                tmp.Min = calculationValues.PercentageMinMax.Min * 100;
                tmp.Max = calculationValues.PercentageMinMax.Max * 100;
                return tmp;
            }

            // Non-stacked types use the plain data range.
            return calculationValues.MinMax;
        }

        // Series that overlap - stack differently depending on their values. Excel doesn't know what value will be used first. 
        // For example "compare 100%" counts the area occupied from zero upwards.
        // For these types of chart when counting the height of the chart we must count the absolute sum of positive and negative values.
        protected virtual bool IsStackedPositiveAndNegative => false;

        // Series that are stackable in the normal way - i.e. stacking order defines the position
        // where values are stacked in a continuous sequence 
        protected virtual bool IsStackedAdditive => false;

        // Series that show a percentage of the stacked total
        protected virtual bool IsStackedPositiveAndNegative100 => false;

        /// <summary>
        /// Starts from the power of ten at or below range / factor. While more than factor units
        /// fit, it doubles, or takes five times the previous unit if doubling isn't enough. Trace
        /// for range 300, factor 5: 10, then 20 gives 15 &gt; 5 so 50, then 100 gives 3, result
        /// 100. A zero range gives Log10(0) = negative infinity, so the unit comes out 0.
        /// </summary>
        public double CalculateMajorUnit(double scaleMin, double scaleMax, double factor)
        {
            double range = scaleMax - scaleMin;
            double logValue = Math.Floor(Math.Log10(range / factor));

            var majorUnit = Math.Pow(10, logValue);
            var previousMajorUnit = majorUnit;

            while ((range / majorUnit) > factor)
            {
                majorUnit = majorUnit * 2;
                if ((range / majorUnit) > factor)
                {
                    majorUnit = previousMajorUnit * 5;
                }
                previousMajorUnit = majorUnit;
            }

            return majorUnit;
        }

        /// <summary>
        /// Three cases: all non-negative, all non-positive, or mixed signs. Fixed bounds are kept
        /// as given, and a NaN scaleUnit means the unit is computed. If no case applies, such as a
        /// positive min above a negative max or NaN input, the result is the fixed bounds or 0 and
        /// the unit is scaleUnit or 0.
        /// </summary>
        public MinMax CalulateScaleMinMax(double min, bool minFixed, double max, bool maxFixed, double scaleUnit, double factor, out double unit)
        {
            MinMax minMax = new MinMax(min, max);

            double minValue = minMax.Min;
            double maxValue = minMax.Max;

            double unitValue = 0;

            double scaleMin = 0;
            double scaleMax = 0;
            double scaleUnitValue = 0;

            bool noMinMaxAuto = true;
            bool noMinMaxAutoAxisOppo = true;

            // Ranges narrower than 1e-7 count as a single value and are widened below so later
            // ratios and units have a span.
            bool isConstant = (maxValue - minValue) < 0.0000001;

            if (minFixed)
            {
                scaleMin = minValue;
            }

            if (maxFixed)
            {
                scaleMax = maxValue;
            }

            if (!double.IsNaN(scaleUnit))
            {
                unitValue = scaleUnit;
            }

            // Only Positive
            if (minValue >= 0 && maxValue >= 0)
            {
                if (isConstant)
                {
                    // With min = max = 0 the ratio below would be 0/0; widening max makes it 1.
                    maxValue = minValue + 0.0000001;
                }

                // Line Scale up/down
                if (ScaleUpDown())
                {
                    if (!maxFixed)
                    {
                        // Types in ScaleUpDown get 5% of the data span as headroom above the
                        // maximum.
                        scaleMax = maxValue + 0.05 * (maxValue - minValue);
                    }
                }
                else
                {
                    if (!maxFixed)
                    {
                        scaleMax = maxValue;
                    }
                }

                // When the span exceeds about a sixth of the maximum, the axis starts at zero. For
                // 40..100 the ratio is 0.6, so min is 0; for 90..100 it is 0.1, so min is 90 - 5 =
                // 85. Clearing noMinMaxAuto stops non-column types rounding that zero down.
                if (((maxValue - minValue) / maxValue) > 0.1667)
                {
                    if (!minFixed)
                    {
                        scaleMin = 0.0;
                    }
                    noMinMaxAuto = false;

                    if (!maxFixed)
                    {
                        if (ScaleUpDown())
                        {
                            // Replaces the earlier headroom with 5% of the maximum itself: 40..100
                            // gives 105.
                            scaleMax = maxValue + 0.05 * maxValue;
                        }
                    }
                }
                else
                {
                    if (!minFixed)
                    {
                        scaleMin = minValue - ((maxValue - minValue) / 2);
                    }
                }

                if (double.IsNaN(scaleUnit))
                {
                    // The unit is taken from the provisional bounds before rounding.
                    unitValue = CalculateMajorUnit(scaleMin, scaleMax, factor);
                }

                if (Type == SeriesChartType.Column)
                {
                    if (!minFixed)
                    {
                        // Columns drop one unit before flooring: 85 with unit 5 gives 80. A min
                        // pinned at 0 with unit 20 becomes -20.
                        scaleMin = RoundDown(scaleMin - unitValue, unitValue);
                    }
                }
                else
                {
                    if (noMinMaxAuto && !minFixed)
                    {
                        // Other types round the minimum only when it wasn't pinned to zero.
                        scaleMin = RoundDown(scaleMin, unitValue);
                    }
                }

                if (!maxFixed)
                {
                    // For example 105 with unit 20 rounds up to 120.
                    scaleMax = RoundUp(scaleMax, unitValue);
                }
            }
            //only negative
            else if (maxValue <= 0 && minValue <= 0)
            {
                if (isConstant)
                {
                    // Mirrors the positive case: min = max = 0 becomes a 1e-7 span so the ratio
                    // below is defined.
                    minValue = maxValue - 0.0000001;
                }

                if (ScaleUpDown())
                {
                    if (!minFixed)
                    {
                        scaleMin = minValue + 0.05 * (minValue - maxValue);
                    }
                }
                else
                {
                    if (!minFixed)
                    {
                        scaleMin = minValue;
                    }
                }

                // For -100..-40 the ratio is -60 / -100 = 0.6, so the axis ends at zero. For
                // -100..-90 the ratio is 0.1, and max becomes -90 + 5 = -85.
                if (((minValue - maxValue) / minValue) > 0.1667)
                {
                    if (!maxFixed)
                    {
                        scaleMax = 0.0;
                    }

                    // Keeps the zero maximum from being rounded up below.
                    noMinMaxAutoAxisOppo = false;

                    if (!minFixed)
                    {
                        if (ScaleUpDown())
                        {
                            scaleMin = minValue + 0.05 * minValue;
                        }
                    }
                }
                else
                {
                    if (!maxFixed)
                    {
                        scaleMax = maxValue - ((minValue - maxValue) / 2);
                    }
                }

                if (double.IsNaN(scaleUnit))
                {
                    unitValue = CalculateMajorUnit(scaleMin, scaleMax, factor);
                }

                if (noMinMaxAutoAxisOppo)
                {
                    if (!maxFixed)
                    {
                        scaleMax = RoundUp(scaleMax, unitValue);
                    }
                }

                // Unlike the positive case, the minimum is always rounded here unless fixed, with
                // no column special case.
                if (!minFixed)
                {
                    scaleMin = RoundDown(scaleMin, unitValue);
                }
            }
            // Both positive and negative
            else if (maxValue > 0 && minValue < 0)
            {
                // If constant, force the axis to be constant around zero
                if (isConstant)
                {
                    // Both values lie within 1e-7 of each other across zero, so each side is
                    // pushed out by half the threshold.
                    maxValue += 0.00000005; // is half of 0.0000001, because axis is mid point
                    minValue -= 0.00000005;
                }

                // Check lineScaleUpAndDown
                if (ScaleUpDown())
                {
                    if (!maxFixed)
                    {
                        // Trace: -20..80 gives -25..85 with 5% of the 100 span on each side. With
                        // factor 5, the unit goes 10, 20 (5.5 > 5), then 50, and the result is
                        // -50..100.
                        scaleMax = maxValue + 0.05 * (maxValue - minValue);
                    }

                    if (!minFixed)
                    {
                        scaleMin = minValue + 0.05 * (minValue - maxValue);
                    }
                }
                else
                {
                    if (!maxFixed)
                    {
                        scaleMax = maxValue;
                    }

                    if (!minFixed)
                    {
                        scaleMin = minValue;
                    }
                }

                if (double.IsNaN(scaleUnit))
                {
                    unitValue = CalculateMajorUnit(scaleMin, scaleMax, factor);
                }

                if (!maxFixed)
                {
                    scaleMax = RoundUp(scaleMax, unitValue);
                }

                if (!minFixed)
                {
                    scaleMin = RoundDown(scaleMin, unitValue);
                }
            }

            // The unit is reported whether it was given or computed, so tick spacing matches the
            // rounding.
            unit = unitValue;
            
            return new MinMax(scaleMin, scaleMax);
        }

        bool ScaleUpDown()
        {
            // && binds tighter than ||, so Area qualifies only with Standard or Stacked TypeEx.
            if (Type == SeriesChartType.Area && TypeEx == SeriesChartTypeEx.Standard
                || Type == SeriesChartType.Point
                || Type == SeriesChartType.Line
                || Type == SeriesChartType.FastLine
                || Type == SeriesChartType.Funnel
                || Type == SeriesChartType.Spline
                || Type == SeriesChartType.Column
                || Type == SeriesChartType.StackedColumn
                || Type == SeriesChartType.ErrorBar
                || Type == SeriesChartType.StackedBar
                || Type == SeriesChartType.Area && TypeEx == SeriesChartTypeEx.Stacked)
            {
                return true;
            }

            return false;
        }

        double RoundDown(double value, double unit)
        {
            // Floors to a multiple of unit: 85 with unit 20 gives 80.
            return Math.Floor(value / unit) * unit;
        }

        double RoundUp(double value, double unit)
        {
            // Ceils to a multiple of unit: 105 with unit 20 gives 120.
            return Math.Ceiling(value / unit) * unit;
        }
    }

    // Store calculation values per serializes and take into account interactions between allocated to the same axis
    public class SeriesCalculationWithOutliers : SeriesCalculation
    {
        /// <summary>
        /// Supplies the per-axis auto bound and outlier settings that UpdateValues reads for each
        /// series.
        /// </summary>
        private ChartTemplate _template;

        public static SeriesCalculation Create(SeriesChartType type, SeriesChartTypeEx typeEx, ChartTemplate template)
        {
            SeriesCalculationWithOutliers seriesCalculation = new SeriesCalculationWithOutliers(type, typeEx, template);
            seriesCalculation.Initialize();

            return seriesCalculation;
        }

        protected SeriesCalculationWithOutliers(SeriesChartType type, SeriesChartTypeEx typeEx, ChartTemplate template) : base(type, typeEx)
        {
            _template = template;
        }

        /// <summary>
        /// The axis template is looked up from the direction and the series axis type before the
        /// null check, so the lookup runs even when a series has no X values.
        /// </summary>
        protected override void UpdateValues(IAutoScaleSeries series, AxisDirection axDir, ref double?[] values)
        {
            var axisType = axDir == AxisDirection.X ? series.Series.XAxisType : series.Series.YAxisType;
            var axisName = ChartArea.GetAxisName(axDir, axisType);
            AxisTemplate am = _template.ChartArea.Axes[axisName];

            if (values != null)
            {
                // Values are only bounded when at least one axis bound is automatic and outlier
                // ignoring is on; fixed axes keep the raw data.
                if (am.MinimumAuto || am.MaximumAuto)
                {
                    bool sep = am.MinMaxAutoIgnoreOutliers;
                    if (sep)
                    {
                        Analyser analyser = new Analyser();

                        // IQR and limits
                        OutlierMeasureResult r = analyser.RunTest(values, am.MinMaxOutliersTest);
                        // A null test result leaves the values untouched.
                        if (r != null)
                        {
                            double tempLow = r.LowThreshold;
                            double tempHigh = r.HighThreshold;

                            // Keeps a non-negative low threshold from lifting real negative data.
                            // Thresholds 10..200 with a value -5 give tempLow = min(10, -20) =
                            // -20, so -5 passes unchanged.
                            if (tempLow >= 0)
                            {
                                if (values.Any(v => v < 0))
                                {
                                    tempLow = Math.Min(tempLow, -r.HighThreshold / 10);
                                }
                            }

                            // Mirror case: thresholds -200..-10 with some positive value give
                            // tempHigh = max(-10, 20) = 20.
                            if (tempHigh <= 0)
                            {
                                if (values.Any(v => v > 0))
                                {
                                    tempHigh = Math.Max(tempHigh, -r.LowThreshold / 10);
                                }
                            }


                            // A new array leaves the series' own array unwritten. Each non-null
                            // value goes through Clamp with the adjusted thresholds, and null
                            // entries stay null by default.
                            var cleaned = new double?[values.Length];
                            for (int index = 0; index < values.Length; index++)
                            {
                                var v = values[index];
                                if (v.HasValue)
                                {
                                    cleaned[index] = v.Value.Clamp(tempLow, tempHigh);
                                }
                            }
                            values = cleaned;
                        }
                    }
                }
            }

            // The result then goes to the base hook, which leaves it as it is.
            base.UpdateValues(series, axDir, ref values);
        }
    }
}
