using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// An abstract chart: its series, chart areas, legends and titles. Concrete back-ends (the
    /// Windows Forms or web charting controls) hold them.
    /// </summary>
    public abstract class Chart : IDisposable
    {
        public abstract SeriesCollection Series { get; }

        public abstract ChartAreaCollection ChartAreas { get; }

        public abstract LegendCollection Legends { get; }

        public abstract TitleCollection Titles { get; }

        public abstract SizeF Size { get; set; }

        public abstract Color BackColor { get; set; }

        public abstract GradientStyle BackGradientStyle { get; set; }

        public abstract ChartHatchStyle BackHatchStyle { get; set; }

        public abstract Color BackSecondaryColor { get; set; }

        /// <summary>	True when any series is drawn as horizontal bars. </summary>
        public bool IsBar => Series.Any(s => IsSeriesBar(s.ChartType));

        /// <summary>	True when any series is drawn as a pie or doughnut. </summary>
        public bool IsPie => Series.Any(s => IsSeriesPie(s.ChartType));

        /// <summary>	True when any series is stacked. </summary>
        public bool IsStacked => Series.Any(s => s.ChartType.ToString().StartsWith("Stacked"));

        /// <summary>	True when the chart has series and every one is drawn as columns, lines or areas. </summary>
        public bool IsColumnLineArea => Series.Count > 0 && Series.All(s => IsSeriesColumnLineArea(s.ChartType));

        /// <summary>	True for the line and area types, which draw nothing for a lone point. </summary>
        public static bool IsSeriesBlankForOnePoint(SeriesChartType type)
        {
            switch (type)
            {
                case SeriesChartType.Line:
                case SeriesChartType.Spline:
                case SeriesChartType.StepLine:
                case SeriesChartType.FastLine:
                case SeriesChartType.ScatterLine:
                case SeriesChartType.Area:
                case SeriesChartType.SplineArea:
                case SeriesChartType.StackedArea:
                case SeriesChartType.StackedArea100:
                    return true;
                default:
                    return false;
            }
        }

        static bool IsSeriesColumnLineArea(SeriesChartType type)
        {
            switch (type)
            {
                case SeriesChartType.Column:
                case SeriesChartType.StackedColumn:
                case SeriesChartType.StackedColumn100:
                case SeriesChartType.Line:
                case SeriesChartType.Spline:
                case SeriesChartType.StepLine:
                case SeriesChartType.FastLine:
                case SeriesChartType.Area:
                case SeriesChartType.SplineArea:
                case SeriesChartType.StackedArea:
                case SeriesChartType.StackedArea100:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsSeriesBar(SeriesChartType type)
        {
            switch (type)
            {
                case SeriesChartType.Bar:
                case SeriesChartType.StackedBar:
                case SeriesChartType.StackedBar100:
                case SeriesChartType.RangeBar:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsSeriesPie(SeriesChartType type)
        {
            return type == SeriesChartType.Pie || type == SeriesChartType.Doughnut;
        }

        public static bool IsSeriesColumnOrBar(SeriesChartType type)
        {
            switch (type)
            {
                case SeriesChartType.Column:
                case SeriesChartType.StackedColumn:
                case SeriesChartType.StackedColumn100:
                case SeriesChartType.RangeColumn:
                    return true;
                default:
                    return IsSeriesBar(type);
            }
        }

        public abstract void Dispose();
    }

    /// <summary>
    /// An abstract chart area with its four axes.
    /// </summary>
    public abstract class ChartArea : IEquatable<ChartArea>
    {
        public abstract string Name { get; set; }

        public abstract Axis AxisX { get; }

        public abstract Axis AxisY { get; }

        public abstract Axis AxisX2 { get; }

        public abstract Axis AxisY2 { get; }

        public abstract Color BackColor { get; set; }

        public abstract GradientStyle BackGradientStyle { get; set; }

        public abstract ChartHatchStyle BackHatchStyle { get; set; }

        public abstract Color BackSecondaryColor { get; set; }

        /// <summary>	The area's place in the chart, in percent of the chart's size. </summary>
        public abstract RectangleF Position { get; set; }

        /// <summary>	The plot's place in the area, in percent of the area's size. </summary>
        public abstract RectangleF InnerPlotPosition { get; set; }

        /// <summary>
        /// Background colours of the area's grid cells, by row and column; null for none.
        /// </summary>
        public Color[,] BackColorGrid { get; set; }

        public Axis GetAxis(AxisName name)
        {
            switch (name)
            {
                case AxisName.X: return AxisX;
                case AxisName.X2: return AxisX2;
                case AxisName.Y2: return AxisY2;
                default: return AxisY;
            }
        }

        /// <summary>	The axis of a direction: the primary one, or the secondary one for any other axis type. </summary>
        public static AxisName GetAxisName(AxisDirection direction, AxisType type)
        {
            if (direction == AxisDirection.X)
                return type == AxisType.Primary ? AxisName.X : AxisName.X2;
            return type == AxisType.Primary ? AxisName.Y : AxisName.Y2;
        }

        public Axis GetAxis(AxisDirection direction, AxisType type) => GetAxis(GetAxisName(direction, type));

        public abstract bool Equals(ChartArea o);
    }

    /// <summary>
    /// The chart areas of a chart.
    /// </summary>
    public abstract class ChartAreaCollection : IEnumerable<ChartArea>
    {
        public abstract ChartArea Add(string name);

        public abstract int Count { get; }

        public abstract ChartArea this[int index] { get; }

        public abstract ChartArea this[string name] { get; }

        public abstract void Clear();

        public IEnumerator<ChartArea> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// An abstract axis of a chart area.
    /// </summary>
    public abstract class Axis : IEquatable<Axis>
    {
        public abstract AxisName Type { get; }

        public abstract AxisEnabled Enabled { get; set; }

        public abstract double Minimum { get; set; }

        public abstract double Maximum { get; set; }

        public abstract double Interval { get; set; }

        public abstract DateTimeIntervalType IntervalType { get; set; }

        public abstract double IntervalOffset { get; set; }

        public abstract DateTimeIntervalType IntervalOffsetType { get; set; }

        public abstract double Crossing { get; set; }

        public abstract bool IsReversed { get; set; }

        public abstract bool IsMarginVisible { get; set; }

        /// <summary>	False draws the tick marks and labels at the plot's edge rather than beside the axis line. </summary>
        public abstract bool IsMarksNextToAxis { get; set; }

        public abstract Color LineColor { get; set; }

        public abstract Borders.BorderStyles LineStyle { get; set; }

        public abstract int LineWidth { get; set; }

        public abstract LabelAutoFitStyles LabelAutoFitStyle { get; set; }

        public abstract LabelStyle LabelStyle { get; }

        public abstract GridLine MajorGrid { get; }

        public abstract GridLine MinorGrid { get; }

        public abstract TickMark MajorTickMark { get; }

        public abstract TickMark MinorTickMark { get; }

        public abstract CustomLabelCollection CustomLabels { get; }

        /// <summary>	The lowest and highest data values the axis was scaled for; null when its area has no data. </summary>
        public double? DataMinimum { get; set; }

        public double? DataMaximum { get; set; }

        public abstract bool Equals(Axis o);
    }

    /// <summary>
    /// The labels an axis shows in place of its automatic ones.
    /// </summary>
    public abstract class CustomLabelCollection
    {
        /// <summary>	Adds a label spanning fromPosition to toPosition on the axis. </summary>
        public abstract CustomLabel Add(double fromPosition, double toPosition, string text);
    }

    /// <summary>
    /// A label an axis shows in place of its automatic ones.
    /// </summary>
    public abstract class CustomLabel
    {
        public abstract object Tag { get; set; }
    }

    /// <summary>
    /// Chart type tests.
    /// </summary>
    public static class Extensions
    {
        /// <summary>	True for the XY types, whose X axis holds values rather than categories. </summary>
        public static bool XAxisIsNumeric(SeriesChartType type)
        {
            switch (type)
            {
                case SeriesChartType.Point:
                case SeriesChartType.FastPoint:
                case SeriesChartType.Bubble:
                case SeriesChartType.ScatterLine:
                    return true;
                default:
                    return false;
            }
        }
    }
}
