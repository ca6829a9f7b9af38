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

        /// <summary>	True when any series is drawn as horizontal bars. </summary>
        public bool IsBar => Series.Any(s => IsSeriesBar(s.ChartType));

        /// <summary>	True when any series is drawn as a pie or doughnut. </summary>
        public bool IsPie => Series.Any(s => IsSeriesPie(s.ChartType));

        /// <summary>	True when any series is stacked. </summary>
        public bool IsStacked => Series.Any(s => s.ChartType.ToString().StartsWith("Stacked"));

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

        public abstract bool Enabled { get; set; }

        public abstract double Minimum { get; set; }

        public abstract double Maximum { get; set; }

        public abstract double Interval { get; set; }

        public abstract double Crossing { get; set; }

        public abstract LabelStyle LabelStyle { get; }

        public abstract GridLine MajorGrid { get; }

        public abstract TickMark MajorTickMark { get; }

        public abstract bool Equals(Axis o);
    }
}
