using System;
using System.Drawing;
using csChart = System.Windows.Forms.DataVisualization.Charting;
using BorderStyles = TalmeVio.Model.Borders.BorderStyles;

namespace TalmeVio.Excel.Model.Charting
{
    /// <summary>
    /// The charting control the add-in draws its charts with.
    /// </summary>
    public class ChartWithCulture : csChart.Chart
    {
    }

    /// <summary>
    /// Exposes a charting control through the model chart: series, chart areas, legends and titles
    /// are wrappers of the control's own collections; Convert maps the model's enums onto the control's.
    /// </summary>
    public class Chart : TalmeVio.Model.Charting.Chart
    {
        internal readonly ChartWithCulture _chart;
        private readonly SeriesCollection _series;
        private readonly ChartAreaCollection _chartAreas;
        private readonly LegendCollection _legends;
        private readonly TitleCollection _titles;

        public Chart(ChartWithCulture chart)
        {
            _chart = chart;
            _series = new SeriesCollection(chart.Series);
            _chartAreas = new ChartAreaCollection(chart.ChartAreas);
            _legends = new LegendCollection(chart.Legends);
            _titles = new TitleCollection(chart.Titles);
        }

        public override TalmeVio.Model.Charting.SeriesCollection Series => _series;
        public override TalmeVio.Model.Charting.ChartAreaCollection ChartAreas => _chartAreas;
        public override TalmeVio.Model.Charting.LegendCollection Legends => _legends;
        public override TalmeVio.Model.Charting.TitleCollection Titles => _titles;

        public override SizeF Size
        {
            get { return _chart.Size; }
            set { _chart.Size = System.Drawing.Size.Round(value); }
        }

        public override void Dispose()
        {
            _chart.Dispose();
        }

        /// <summary>The member of the same name in the other enum, else its default.</summary>
        private static T ByName<T>(System.Enum value) where T : struct
        {
            T result;
            return System.Enum.TryParse(value.ToString(), out result) ? result : default(T);
        }

        internal static TalmeVio.Model.Charting.DateTimeIntervalType Convert(csChart.DateTimeIntervalType v) => ByName<TalmeVio.Model.Charting.DateTimeIntervalType>(v);
        internal static csChart.DateTimeIntervalType Convert(TalmeVio.Model.Charting.DateTimeIntervalType v) => ByName<csChart.DateTimeIntervalType>(v);
        internal static TalmeVio.Model.Charting.ChartValueType Convert(csChart.ChartValueType v) => ByName<TalmeVio.Model.Charting.ChartValueType>(v);
        internal static csChart.ChartValueType Convert(TalmeVio.Model.Charting.ChartValueType v) => ByName<csChart.ChartValueType>(v);
        internal static TalmeVio.Model.Charting.AxisType Convert(csChart.AxisType v) => ByName<TalmeVio.Model.Charting.AxisType>(v);
        internal static csChart.AxisType Convert(TalmeVio.Model.Charting.AxisType v) => ByName<csChart.AxisType>(v);
        internal static TalmeVio.Model.Charting.SeriesChartType Convert(csChart.SeriesChartType v) => ByName<TalmeVio.Model.Charting.SeriesChartType>(v);
        internal static csChart.SeriesChartType Convert(TalmeVio.Model.Charting.SeriesChartType v) => ByName<csChart.SeriesChartType>(v);
        internal static TalmeVio.Model.Charting.MarkerStyle Convert(csChart.MarkerStyle v) => ByName<TalmeVio.Model.Charting.MarkerStyle>(v);
        internal static csChart.MarkerStyle Convert(TalmeVio.Model.Charting.MarkerStyle v) => ByName<csChart.MarkerStyle>(v);
        internal static TalmeVio.Model.Charting.GradientStyle Convert(csChart.GradientStyle v) => ByName<TalmeVio.Model.Charting.GradientStyle>(v);
        internal static csChart.GradientStyle Convert(TalmeVio.Model.Charting.GradientStyle v) => ByName<csChart.GradientStyle>(v);
        internal static TalmeVio.Model.Charting.ChartHatchStyle Convert(csChart.ChartHatchStyle v) => ByName<TalmeVio.Model.Charting.ChartHatchStyle>(v);
        internal static csChart.ChartHatchStyle Convert(TalmeVio.Model.Charting.ChartHatchStyle v) => ByName<csChart.ChartHatchStyle>(v);
        internal static TalmeVio.Model.Charting.TickMarkStyle Convert(csChart.TickMarkStyle v) => ByName<TalmeVio.Model.Charting.TickMarkStyle>(v);
        internal static csChart.TickMarkStyle Convert(TalmeVio.Model.Charting.TickMarkStyle v) => ByName<csChart.TickMarkStyle>(v);

        internal static BorderStyles Convert(csChart.ChartDashStyle v)
        {
            switch (v)
            {
                case csChart.ChartDashStyle.Solid: return BorderStyles.Solid;
                case csChart.ChartDashStyle.Dot: return BorderStyles.Dotted;
                case csChart.ChartDashStyle.Dash:
                case csChart.ChartDashStyle.DashDot:
                case csChart.ChartDashStyle.DashDotDot: return BorderStyles.Dashed;
                default: return BorderStyles.None;
            }
        }

        internal static csChart.ChartDashStyle Convert(BorderStyles v)
        {
            switch (v)
            {
                case BorderStyles.Solid:
                case BorderStyles.Double: return csChart.ChartDashStyle.Solid;
                case BorderStyles.Dotted: return csChart.ChartDashStyle.Dot;
                case BorderStyles.Dashed: return csChart.ChartDashStyle.Dash;
                default: return csChart.ChartDashStyle.NotSet;
            }
        }

        /// <summary>An element position in percent of the chart, as a rectangle; auto positions are empty.</summary>
        internal static RectangleF Convert(csChart.ElementPosition v) => v.Auto ? RectangleF.Empty : v.ToRectangleF();

        internal static csChart.ElementPosition Convert(RectangleF v) => v.IsEmpty ? new csChart.ElementPosition() : new csChart.ElementPosition(v.X, v.Y, v.Width, v.Height);
    }

    /// <summary>Wraps a chart area of the charting control with its four axes.</summary>
    public class ChartArea : TalmeVio.Model.Charting.ChartArea
    {
        internal readonly csChart.ChartArea _area;

        internal ChartArea(csChart.ChartArea area)
        {
            _area = area;
        }

        public override string Name
        {
            get { return _area.Name; }
            set { _area.Name = value; }
        }
        public override TalmeVio.Model.Charting.Axis AxisX => new Axis(_area.AxisX);
        public override TalmeVio.Model.Charting.Axis AxisY => new Axis(_area.AxisY);
        public override TalmeVio.Model.Charting.Axis AxisX2 => new Axis(_area.AxisX2);
        public override TalmeVio.Model.Charting.Axis AxisY2 => new Axis(_area.AxisY2);

        public override bool Equals(TalmeVio.Model.Charting.ChartArea o) => (o as ChartArea)?._area == _area;
        public override bool Equals(object obj) => Equals(obj as ChartArea);
        public override int GetHashCode() => _area.GetHashCode();
    }

    /// <summary>Wraps the chart areas of the charting control.</summary>
    public class ChartAreaCollection : TalmeVio.Model.Charting.ChartAreaCollection
    {
        internal readonly csChart.ChartAreaCollection _areas;

        internal ChartAreaCollection(csChart.ChartAreaCollection areas)
        {
            _areas = areas;
        }

        public override TalmeVio.Model.Charting.ChartArea Add(string name) => new ChartArea(_areas.Add(name));
        public override int Count => _areas.Count;
        public override TalmeVio.Model.Charting.ChartArea this[int index] => new ChartArea(_areas[index]);
        public override TalmeVio.Model.Charting.ChartArea this[string name] => new ChartArea(_areas[name]);
        public override void Clear() => _areas.Clear();
    }

    /// <summary>Wraps an axis of the charting control.</summary>
    public class Axis : TalmeVio.Model.Charting.Axis
    {
        internal readonly csChart.Axis _axis;

        internal Axis(csChart.Axis axis)
        {
            _axis = axis;
        }

        public override TalmeVio.Model.Charting.AxisName Type => (TalmeVio.Model.Charting.AxisName)(int)_axis.AxisName;
        public override bool Enabled
        {
            get { return _axis.Enabled != csChart.AxisEnabled.False; }
            set { _axis.Enabled = value ? csChart.AxisEnabled.True : csChart.AxisEnabled.False; }
        }
        public override double Minimum
        {
            get { return _axis.Minimum; }
            set { _axis.Minimum = value; }
        }
        public override double Maximum
        {
            get { return _axis.Maximum; }
            set { _axis.Maximum = value; }
        }
        public override double Interval
        {
            get { return _axis.Interval; }
            set { _axis.Interval = value; }
        }
        public override double Crossing
        {
            get { return _axis.Crossing; }
            set { _axis.Crossing = value; }
        }
        public override TalmeVio.Model.Charting.LabelStyle LabelStyle => new LabelStyle(_axis.LabelStyle);
        public override TalmeVio.Model.Charting.GridLine MajorGrid => new GridLine(_axis.MajorGrid);
        public override TalmeVio.Model.Charting.TickMark MajorTickMark => new TickMark(_axis.MajorTickMark);

        public override bool Equals(TalmeVio.Model.Charting.Axis o) => (o as Axis)?._axis == _axis;
        public override bool Equals(object obj) => Equals(obj as Axis);
        public override int GetHashCode() => _axis.GetHashCode();
    }
}
