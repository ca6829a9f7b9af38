/*
 * Adapts a Windows Forms charting control to the model's abstract charting types. Chart builds one
 * wrapper for each control collection in its constructor and returns those same objects from its
 * overrides. ChartAreaCollection caches one ChartArea wrapper per control area, and each ChartArea
 * builds its four Axis wrappers once. Property overrides read and write the control directly, so
 * values set through a wrapper reach the control at once. Enum values cross between the two sides
 * through the static Convert overloads on Chart, which the other wrappers here also call. Most of
 * these overloads match member names, two cast through int, and two use an explicit switch.
 */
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
        /// <summary>
        /// The control that every override reads and writes. It is internal, so code in this
        /// assembly can reach the control behind a model chart.
        /// </summary>
        internal readonly ChartWithCulture _chart;
        /// <summary>
        /// Each collection wrapper is built once in the constructor, so Series, ChartAreas, Legends
        /// and Titles return the same object on every read. Because there is only one
        /// ChartAreaCollection, its per-area wrapper cache lasts as long as this Chart.
        /// </summary>
        private readonly SeriesCollection _series;
        private readonly ChartAreaCollection _chartAreas;
        private readonly LegendCollection _legends;
        private readonly TitleCollection _titles;

        /// <summary>
        /// Reads chart.Series, ChartAreas, Legends and Titles straight away, so a null chart throws
        /// here on the first of those reads.
        /// </summary>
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
            // Size.Round rounds each dimension to whole pixels. For example, (300.4, 200.6) is
            // stored as (300, 201), and the getter then returns those whole values, so the
            // fractions are lost.
            set { _chart.Size = System.Drawing.Size.Round(value); }
        }

        public override Color BackColor
        {
            get { return _chart.BackColor; }
            set { _chart.BackColor = value; }
        }
        public override TalmeVio.Model.Charting.GradientStyle BackGradientStyle
        {
            // Both directions use the name-matching Convert pair. A control gradient whose name
            // the model lacks therefore reads back as the model's member with value 0.
            get { return Convert(_chart.BackGradientStyle); }
            set { _chart.BackGradientStyle = Convert(value); }
        }
        public override TalmeVio.Model.Charting.ChartHatchStyle BackHatchStyle
        {
            get { return Convert(_chart.BackHatchStyle); }
            set { _chart.BackHatchStyle = Convert(value); }
        }
        public override Color BackSecondaryColor
        {
            get { return _chart.BackSecondaryColor; }
            set { _chart.BackSecondaryColor = value; }
        }

        /// <summary>
        /// Disposes the wrapped control itself. The collection wrappers still hold that control's
        /// collections and are not rebuilt.
        /// </summary>
        public override void Dispose()
        {
            _chart.Dispose();
        }

        /// <summary>The member of the same name in the other enum, else its default.</summary>
        private static T ByName<T>(System.Enum value) where T : struct
        {
            // Matches by member name. value.ToString() gives, for example, "Line", and
            // Enum.TryParse looks for the member of T spelled exactly that way, case included.
            // When nothing matches, the result is default(T), the value 0 of T. A value with no
            // name of its own prints as its number, for example "42", and TryParse accepts that as
            // 42 even if T defines no such member.
            T result;
            return System.Enum.TryParse(value.ToString(), out result) ? result : default(T);
        }

        /// <summary>
        /// Every pair below uses ByName in both directions, so a round trip keeps a value only when
        /// both enums have a member of that name. Otherwise the value lands on the 0 member of the
        /// target enum and stays there on the way back.
        /// </summary>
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
        internal static TalmeVio.Model.Charting.AxisEnabled Convert(csChart.AxisEnabled v) => ByName<TalmeVio.Model.Charting.AxisEnabled>(v);
        internal static csChart.AxisEnabled Convert(TalmeVio.Model.Charting.AxisEnabled v) => ByName<csChart.AxisEnabled>(v);
        /// <summary>The model's flags are numbered as the control's.</summary>
        internal static TalmeVio.Model.Charting.LabelAutoFitStyles Convert(csChart.LabelAutoFitStyles v) => (TalmeVio.Model.Charting.LabelAutoFitStyles)(int)v;
        /// <summary>
        /// The reverse of the cast above. The same numbering rule applies, and combined bits pass
        /// through unchanged.
        /// </summary>
        internal static csChart.LabelAutoFitStyles Convert(TalmeVio.Model.Charting.LabelAutoFitStyles v) => (csChart.LabelAutoFitStyles)(int)v;
        internal static TalmeVio.Model.Charting.TickMarkStyle Convert(csChart.TickMarkStyle v) => ByName<TalmeVio.Model.Charting.TickMarkStyle>(v);
        internal static csChart.TickMarkStyle Convert(TalmeVio.Model.Charting.TickMarkStyle v) => ByName<csChart.TickMarkStyle>(v);

        /// <summary>
        /// Maps many control styles onto few model styles. Dash, DashDot and DashDotDot all read as
        /// Dashed, and NotSet or any other style reads as None.
        /// </summary>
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

        /// <summary>
        /// Maps few model styles onto many control styles. Double has no control counterpart and
        /// becomes Solid, and Dashed always becomes plain Dash. So a control DashDot that is read
        /// and written back comes out as Dash, and a model Double comes back as Solid. None and any
        /// other style give NotSet.
        /// </summary>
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

        /// <summary>
        /// RectangleF.IsEmpty is true when Width or Height is 0 or less. A rectangle such as (10,
        /// 10, 0, 50) therefore also becomes a parameterless ElementPosition. Any other rectangle
        /// passes X, Y, Width and Height over unchanged, for example (5, 10, 90, 80) in percent.
        /// </summary>
        internal static csChart.ElementPosition Convert(RectangleF v) => v.IsEmpty ? new csChart.ElementPosition() : new csChart.ElementPosition(v.X, v.Y, v.Width, v.Height);
    }

    /// <summary>Wraps a chart area of the charting control with its four axes; the axis wrappers are kept, so values held on them last.</summary>
    public class ChartArea : TalmeVio.Model.Charting.ChartArea
    {
        /// <summary>
        /// The control area behind every override. Equality and hashing go by this reference.
        /// </summary>
        internal readonly csChart.ChartArea _area;
        private readonly Axis _axisX, _axisY, _axisX2, _axisY2;

        internal ChartArea(csChart.ChartArea area)
        {
            // The four axes are wrapped here from the area's own axis objects, so the area must
            // already exist on the control.
            _area = area;
            _axisX = new Axis(area.AxisX);
            _axisY = new Axis(area.AxisY);
            _axisX2 = new Axis(area.AxisX2);
            _axisY2 = new Axis(area.AxisY2);
        }

        public override string Name
        {
            get { return _area.Name; }
            set { _area.Name = value; }
        }
        /// <summary>
        /// Returns the stored wrapper, not a new one.
        /// </summary>
        public override TalmeVio.Model.Charting.Axis AxisX => _axisX;
        public override TalmeVio.Model.Charting.Axis AxisY => _axisY;
        public override TalmeVio.Model.Charting.Axis AxisX2 => _axisX2;
        public override TalmeVio.Model.Charting.Axis AxisY2 => _axisY2;

        public override Color BackColor
        {
            get { return _area.BackColor; }
            set { _area.BackColor = value; }
        }
        public override TalmeVio.Model.Charting.GradientStyle BackGradientStyle
        {
            get { return Chart.Convert(_area.BackGradientStyle); }
            // Passes through the name-matching Convert overload, as on Chart.
            set { _area.BackGradientStyle = Chart.Convert(value); }
        }
        public override TalmeVio.Model.Charting.ChartHatchStyle BackHatchStyle
        {
            get { return Chart.Convert(_area.BackHatchStyle); }
            set { _area.BackHatchStyle = Chart.Convert(value); }
        }
        public override Color BackSecondaryColor
        {
            get { return _area.BackSecondaryColor; }
            set { _area.BackSecondaryColor = value; }
        }
        /// <summary>Read back as laid out, also when the control places the area itself.</summary>
        public override RectangleF Position
        {
            get { return _area.Position.ToRectangleF(); }
            // An empty rectangle is written as a parameterless ElementPosition through
            // Chart.Convert.
            set { _area.Position = Chart.Convert(value); }
        }
        public override RectangleF InnerPlotPosition
        {
            // Works like Position. The getter calls ToRectangleF rather than Chart.Convert, so an
            // empty rectangle written in does not read back as empty.
            get { return _area.InnerPlotPosition.ToRectangleF(); }
            set { _area.InnerPlotPosition = Chart.Convert(value); }
        }

        /// <summary>
        /// Equal only when o wraps the very same control area. A null o, or a wrapper of another
        /// type, makes the as cast give null, which is then compared with _area.
        /// </summary>
        public override bool Equals(TalmeVio.Model.Charting.ChartArea o) => (o as ChartArea)?._area == _area;
        public override bool Equals(object obj) => Equals(obj as ChartArea);
        /// <summary>
        /// Hashes the wrapped area to match Equals, so two wrappers over one area hash alike.
        /// </summary>
        public override int GetHashCode() => _area.GetHashCode();
    }

    /// <summary>Wraps the chart areas of the charting control; each area's wrapper is made on first access and kept.</summary>
    public class ChartAreaCollection : TalmeVio.Model.Charting.ChartAreaCollection
    {
        internal readonly csChart.ChartAreaCollection _areas;
        /// <summary>
        /// Keyed by the control area object. Because Chart keeps a single instance of this
        /// collection, each area keeps one ChartArea wrapper until Clear.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<csChart.ChartArea, ChartArea> _wrappers = new System.Collections.Generic.Dictionary<csChart.ChartArea, ChartArea>();

        internal ChartAreaCollection(csChart.ChartAreaCollection areas)
        {
            _areas = areas;
        }

        /// <summary>
        /// Looks the area up and, when it is missing, creates and stores its wrapper. The
        /// dictionary throws on a null area.
        /// </summary>
        private ChartArea Wrap(csChart.ChartArea area)
        {
            ChartArea a;
            if (!_wrappers.TryGetValue(area, out a))
                _wrappers.Add(area, a = new ChartArea(area));
            return a;
        }

        /// <summary>
        /// The control creates the area, which is then wrapped and cached, so a later this[name]
        /// returns the same wrapper.
        /// </summary>
        public override TalmeVio.Model.Charting.ChartArea Add(string name) => Wrap(_areas.Add(name));
        /// <summary>
        /// Counts areas on the control, so areas added there directly are included; they get
        /// wrappers when first indexed.
        /// </summary>
        public override int Count => _areas.Count;
        public override TalmeVio.Model.Charting.ChartArea this[int index] => Wrap(_areas[index]);
        public override TalmeVio.Model.Charting.ChartArea this[string name] => Wrap(_areas[name]);
        /// <summary>
        /// Empties the control first and then the cache, so the cache holds no wrappers of areas
        /// that were removed.
        /// </summary>
        public override void Clear()
        {
            _areas.Clear();
            _wrappers.Clear();
        }
    }

    /// <summary>Wraps an axis of the charting control.</summary>
    public class Axis : TalmeVio.Model.Charting.Axis
    {
        /// <summary>
        /// Axis keeps no state of its own, so every value set on it lands on this control axis.
        /// </summary>
        internal readonly csChart.Axis _axis;

        internal Axis(csChart.Axis axis)
        {
            _axis = axis;
        }

        /// <summary>
        /// Cast through int, so this relies on the model's AxisName having the same numbers as the
        /// control's. The property is read-only.
        /// </summary>
        public override TalmeVio.Model.Charting.AxisName Type => (TalmeVio.Model.Charting.AxisName)(int)_axis.AxisName;
        public override TalmeVio.Model.Charting.AxisEnabled Enabled
        {
            // Uses the name-matching Convert pair, so an AxisEnabled name missing on either side
            // maps to that side's 0 member.
            get { return Chart.Convert(_axis.Enabled); }
            set { _axis.Enabled = Chart.Convert(value); }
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
        public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalType
        {
            get { return Chart.Convert(_axis.IntervalType); }
            // IntervalType and IntervalOffsetType both use the DateTimeIntervalType name-matching
            // pair.
            set { _axis.IntervalType = Chart.Convert(value); }
        }
        public override double IntervalOffset
        {
            get { return _axis.IntervalOffset; }
            set { _axis.IntervalOffset = value; }
        }
        public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalOffsetType
        {
            get { return Chart.Convert(_axis.IntervalOffsetType); }
            set { _axis.IntervalOffsetType = Chart.Convert(value); }
        }
        public override double Crossing
        {
            get { return _axis.Crossing; }
            set { _axis.Crossing = value; }
        }
        public override bool IsReversed
        {
            get { return _axis.IsReversed; }
            set { _axis.IsReversed = value; }
        }
        public override bool IsMarginVisible
        {
            get { return _axis.IsMarginVisible; }
            set { _axis.IsMarginVisible = value; }
        }
        public override bool IsMarksNextToAxis
        {
            get { return _axis.IsMarksNextToAxis; }
            set { _axis.IsMarksNextToAxis = value; }
        }
        public override Color LineColor
        {
            get { return _axis.LineColor; }
            set { _axis.LineColor = value; }
        }
        public override BorderStyles LineStyle
        {
            get { return Chart.Convert(_axis.LineDashStyle); }
            // Goes through the dash-style switch. A DashDot axis line reads as Dashed, and a
            // Double written here becomes a solid line.
            set { _axis.LineDashStyle = Chart.Convert(value); }
        }
        public override int LineWidth
        {
            get { return _axis.LineWidth; }
            set { _axis.LineWidth = value; }
        }
        public override TalmeVio.Model.Charting.LabelAutoFitStyles LabelAutoFitStyle
        {
            get { return Chart.Convert(_axis.LabelAutoFitStyle); }
            // Uses the int-cast pair, so combined auto-fit flags pass through unchanged.
            set { _axis.LabelAutoFitStyle = Chart.Convert(value); }
        }
        /// <summary>
        /// Each read builds a new wrapper over the same control object. Two reads give different
        /// wrappers, but changes through either reach the control.
        /// </summary>
        public override TalmeVio.Model.Charting.LabelStyle LabelStyle => new LabelStyle(_axis.LabelStyle);
        public override TalmeVio.Model.Charting.GridLine MajorGrid => new GridLine(_axis.MajorGrid);
        public override TalmeVio.Model.Charting.GridLine MinorGrid => new GridLine(_axis.MinorGrid);
        public override TalmeVio.Model.Charting.TickMark MajorTickMark => new TickMark(_axis.MajorTickMark);
        public override TalmeVio.Model.Charting.TickMark MinorTickMark => new TickMark(_axis.MinorTickMark);
        /// <summary>
        /// Also built new on each read. Labels added through it still land in the control's
        /// collection.
        /// </summary>
        public override TalmeVio.Model.Charting.CustomLabelCollection CustomLabels => new CustomLabelCollection(_axis.CustomLabels);

        /// <summary>
        /// Same rule as ChartArea: equal only when both wrap the very same control axis, and hashed
        /// by it below.
        /// </summary>
        public override bool Equals(TalmeVio.Model.Charting.Axis o) => (o as Axis)?._axis == _axis;
        public override bool Equals(object obj) => Equals(obj as Axis);
        public override int GetHashCode() => _axis.GetHashCode();
    }

    /// <summary>Wraps the custom labels of an axis of the charting control.</summary>
    public class CustomLabelCollection : TalmeVio.Model.Charting.CustomLabelCollection
    {
        private readonly csChart.CustomLabelsCollection _labels;

        internal CustomLabelCollection(csChart.CustomLabelsCollection labels)
        {
            _labels = labels;
        }

        /// <summary>
        /// The control creates the label spanning fromPosition to toPosition on the axis. A new
        /// wrapper of that label is returned, and nothing is cached.
        /// </summary>
        public override TalmeVio.Model.Charting.CustomLabel Add(double fromPosition, double toPosition, string text) => new CustomLabel(_labels.Add(fromPosition, toPosition, text));
    }

    /// <summary>Wraps a custom label of the charting control.</summary>
    public class CustomLabel : TalmeVio.Model.Charting.CustomLabel
    {
        private readonly csChart.CustomLabel _label;

        internal CustomLabel(csChart.CustomLabel label)
        {
            _label = label;
        }

        /// <summary>
        /// Passes straight through, so the tag is stored on the control label and outlives this
        /// wrapper.
        /// </summary>
        public override object Tag
        {
            get { return _label.Tag; }
            set { _label.Tag = value; }
        }
    }
}
