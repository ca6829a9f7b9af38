/*
 * Puts the web charting control behind the model's abstract chart types, so model code can build
 * and style a chart without touching the control directly. Chart holds the control and builds its
 * collection wrappers once. ChartAreaCollection keeps one ChartArea wrapper per control area, and
 * each ChartArea builds its four Axis wrappers once, so repeated reads return the same objects.
 * Most getters and setters pass straight through to the control, using Chart's static Convert
 * overloads where the model's enum or position type differs. ChartWithCulture changes the thread
 * culture only for the span of Render.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Web.UI;
using MSC=System.Web.UI.DataVisualization.Charting;

namespace TalmeVio.Web.Mvc.Model.Charting
{
	/// <summary>
	/// The web charting control, drawn in the culture of the workbook it belongs to.
	/// </summary>
	public class ChartWithCulture : MSC.Chart
	{
		/// <summary>
		/// The culture labels and numbers are formatted in; null means the thread's culture.
		/// </summary>
		public CultureInfo CurrentCulture { get; set; }

		/// <summary>
		/// The culture is switched only around base.Render, because that is when the control
		/// formats labels and numbers; at any other time the thread keeps its own culture.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			// The thread's culture before rendering, put back in the finally block.
			CultureInfo old = Thread.CurrentThread.CurrentCulture;
			if (CurrentCulture != null)
				Thread.CurrentThread.CurrentCulture = CurrentCulture;
			// Because of the finally block, a render that throws still restores the old culture,
			// so the request thread is not left in the workbook's culture for later work.
			try
			{
				base.Render(writer);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = old;
			}
		}
	}

	/// <summary>
	/// Exposes a web charting control through the model's chart; the Convert methods map the
	/// model's enums and positions to the control's, by name where the two enums differ.
	/// </summary>
	public class Chart : TalmeVio.Model.Charting.Chart
	{
		/// <summary>
		/// These collection wrappers are made once in the constructor and returned by the
		/// overriding properties, so every read of Series, ChartAreas, Legends or Titles returns
		/// the same object; for chart areas, that object also holds the cache of area wrappers.
		/// </summary>
		readonly SeriesCollection _series;
		readonly ChartAreaCollection _areas;
		readonly LegendCollection _legends;
		readonly TitleCollection _titles;

		/// <summary>
		/// The wrapper owns the control from here on: Dispose disposes it.
		/// </summary>
		public Chart(ChartWithCulture chart)
		{
			ChartControl = chart;
			_series = new SeriesCollection(chart.Series);
			_areas = new ChartAreaCollection(chart.ChartAreas);
			_legends = new LegendCollection(chart.Legends);
			_titles = new TitleCollection(chart.Titles);
		}

		public ChartWithCulture ChartControl { get; }

		public CultureInfo CurrentCulture
		{
			get { return ChartControl.CurrentCulture; }
			set { ChartControl.CurrentCulture = value; }
		}

		public override TalmeVio.Model.Charting.SeriesCollection Series => _series;

		public override TalmeVio.Model.Charting.ChartAreaCollection ChartAreas => _areas;

		public override TalmeVio.Model.Charting.LegendCollection Legends => _legends;

		public override TalmeVio.Model.Charting.TitleCollection Titles => _titles;

		public override SizeF Size
		{
			// Reads Unit.Value without checking the unit type, so a control sized in another unit
			// reports that number unchanged.
			get { return new SizeF((float)ChartControl.Width.Value, (float)ChartControl.Height.Value); }
			set
			{
				// Unit(double) makes pixel units, so the model's Size is taken as pixels.
				ChartControl.Width = new System.Web.UI.WebControls.Unit(value.Width);
				ChartControl.Height = new System.Web.UI.WebControls.Unit(value.Height);
			}
		}

		public override Color BackColor
		{
			get { return ChartControl.BackColor; }
			set { ChartControl.BackColor = value; }
		}

		public override TalmeVio.Model.Charting.GradientStyle BackGradientStyle
		{
			get { return Convert(ChartControl.BackGradientStyle); }
			set { ChartControl.BackGradientStyle = Convert(value); }
		}

		public override TalmeVio.Model.Charting.ChartHatchStyle BackHatchStyle
		{
			get { return Convert(ChartControl.BackHatchStyle); }
			set { ChartControl.BackHatchStyle = Convert(value); }
		}

		public override Color BackSecondaryColor
		{
			get { return ChartControl.BackSecondaryColor; }
			set { ChartControl.BackSecondaryColor = value; }
		}

		public override void Dispose()
		{
			// Disposes the wrapped control, but the collection wrappers keep their references; do
			// not use them after this call.
			ChartControl.Dispose();
		}

		/// <summary>
		/// Maps an enum value to the member of the same name in T, or to fallback when T has none.
		/// </summary>
		static T Map<T>(System.Enum value, T fallback) where T : struct
		{
			// Converts by name, so value.ToString() must name a member of T. TryParse also accepts
			// numeric strings and comma-joined flag names, so IsDefined turns away results that
			// are not single named members. For example, an undefined source value prints as a
			// number, parses, fails IsDefined and gives fallback. Parsing is case-sensitive.
			return System.Enum.TryParse(value.ToString(), out T result) && System.Enum.IsDefined(typeof(T), result) ? result : fallback;
		}

		/// <summary>
		/// Positions are copied field by field with the same numbers; no scaling takes place.
		/// </summary>
		internal static RectangleF Convert(MSC.ElementPosition p) => new RectangleF(p.X, p.Y, p.Width, p.Height);
		internal static MSC.ElementPosition Convert(RectangleF r) => new MSC.ElementPosition(r.X, r.Y, r.Width, r.Height);

		/// <summary>
		/// Auto is the fallback in both directions when a name has no counterpart.
		/// </summary>
		internal static TalmeVio.Model.Charting.DateTimeIntervalType Convert(MSC.DateTimeIntervalType v) => Map(v, TalmeVio.Model.Charting.DateTimeIntervalType.Auto);
		internal static MSC.DateTimeIntervalType Convert(TalmeVio.Model.Charting.DateTimeIntervalType v) => Map(v, MSC.DateTimeIntervalType.Auto);

		internal static TalmeVio.Model.Charting.AxisEnabled Convert(MSC.AxisEnabled v) => Map(v, TalmeVio.Model.Charting.AxisEnabled.Auto);
		internal static MSC.AxisEnabled Convert(TalmeVio.Model.Charting.AxisEnabled v) => Map(v, MSC.AxisEnabled.Auto);

		/// <summary>The model's flags are numbered as the control's.</summary>
		internal static TalmeVio.Model.Charting.LabelAutoFitStyles Convert(MSC.LabelAutoFitStyles v) => (TalmeVio.Model.Charting.LabelAutoFitStyles)(int)v;
		/// <summary>
		/// Casting through int keeps combined flags and passes through any bit the other enum does
		/// not name.
		/// </summary>
		internal static MSC.LabelAutoFitStyles Convert(TalmeVio.Model.Charting.LabelAutoFitStyles v) => (MSC.LabelAutoFitStyles)(int)v;

		/// <summary>
		/// Only None is kept as it is. Any other control style reads as the model's Outside, and
		/// any model style except None is written as OutsideArea. So a control set to InsideArea
		/// reads back as Outside and is written back as OutsideArea.
		/// </summary>
		internal static TalmeVio.Model.Charting.TickMarkStyle Convert(MSC.TickMarkStyle v) => v == MSC.TickMarkStyle.None ? TalmeVio.Model.Charting.TickMarkStyle.None : TalmeVio.Model.Charting.TickMarkStyle.Outside;
		internal static MSC.TickMarkStyle Convert(TalmeVio.Model.Charting.TickMarkStyle v) => v == TalmeVio.Model.Charting.TickMarkStyle.None ? MSC.TickMarkStyle.None : MSC.TickMarkStyle.OutsideArea;

		/// <summary>
		/// The fallbacks differ by direction: a control type with no model name reads as Double,
		/// while a model type with no control name is written as Auto.
		/// </summary>
		internal static TalmeVio.Model.Charting.ChartValueType Convert(MSC.ChartValueType v) => Map(v, TalmeVio.Model.Charting.ChartValueType.Double);
		internal static MSC.ChartValueType Convert(TalmeVio.Model.Charting.ChartValueType v) => Map(v, MSC.ChartValueType.Auto);

		/// <summary>
		/// Everything except Secondary becomes Primary, in both directions.
		/// </summary>
		internal static TalmeVio.Model.Charting.AxisType Convert(MSC.AxisType v) => v == MSC.AxisType.Secondary ? TalmeVio.Model.Charting.AxisType.Secondary : TalmeVio.Model.Charting.AxisType.Primary;
		internal static MSC.AxisType Convert(TalmeVio.Model.Charting.AxisType v) => v == TalmeVio.Model.Charting.AxisType.Secondary ? MSC.AxisType.Secondary : MSC.AxisType.Primary;

		/// <summary>
		/// A control chart type with no model name reads as Column.
		/// </summary>
		internal static TalmeVio.Model.Charting.SeriesChartType Convert(MSC.SeriesChartType v) => Map(v, TalmeVio.Model.Charting.SeriesChartType.Column);
		/// <summary>The control has no joined scatter, so ScatterLine is drawn as a line.</summary>
		internal static MSC.SeriesChartType Convert(TalmeVio.Model.Charting.SeriesChartType v) => Map(v, MSC.SeriesChartType.Line);

		/// <summary>
		/// Star and Star5 are the one pair whose names differ and are mapped by hand. Any other
		/// marker without a member of the same name on the other side becomes None.
		/// </summary>
		internal static TalmeVio.Model.Charting.MarkerStyle Convert(MSC.MarkerStyle v) => v == MSC.MarkerStyle.Star5 ? TalmeVio.Model.Charting.MarkerStyle.Star : Map(v, TalmeVio.Model.Charting.MarkerStyle.None);
		internal static MSC.MarkerStyle Convert(TalmeVio.Model.Charting.MarkerStyle v) => v == TalmeVio.Model.Charting.MarkerStyle.Star ? MSC.MarkerStyle.Star5 : Map(v, MSC.MarkerStyle.None);

		internal static TalmeVio.Model.Charting.GradientStyle Convert(MSC.GradientStyle v) => Map(v, TalmeVio.Model.Charting.GradientStyle.None);
		internal static MSC.GradientStyle Convert(TalmeVio.Model.Charting.GradientStyle v) => Map(v, MSC.GradientStyle.None);

		/// <summary>
		/// Hatching is not carried in either direction. Any control hatch reads as None, and
		/// setting BackHatchStyle always writes None.
		/// </summary>
		internal static TalmeVio.Model.Charting.ChartHatchStyle Convert(MSC.ChartHatchStyle v) => TalmeVio.Model.Charting.ChartHatchStyle.None;
		internal static MSC.ChartHatchStyle Convert(TalmeVio.Model.Charting.ChartHatchStyle v) => MSC.ChartHatchStyle.None;

		/// <summary>
		/// Every style apart from NotSet, Dot and Solid reads as Dashed, including Dash, DashDot
		/// and DashDotDot.
		/// </summary>
		internal static TalmeVio.Model.Borders.BorderStyles Convert(MSC.ChartDashStyle v)
		{
			switch (v)
			{
				case MSC.ChartDashStyle.NotSet: return TalmeVio.Model.Borders.BorderStyles.None;
				case MSC.ChartDashStyle.Dot: return TalmeVio.Model.Borders.BorderStyles.Dotted;
				case MSC.ChartDashStyle.Solid: return TalmeVio.Model.Borders.BorderStyles.Solid;
				default: return TalmeVio.Model.Borders.BorderStyles.Dashed;
			}
		}

		/// <summary>
		/// Any model style other than None, Dotted and Dashed is written as Solid. So a control
		/// line with DashDot reads as Dashed and is written back as Dash.
		/// </summary>
		internal static MSC.ChartDashStyle Convert(TalmeVio.Model.Borders.BorderStyles v)
		{
			switch (v)
			{
				case TalmeVio.Model.Borders.BorderStyles.None: return MSC.ChartDashStyle.NotSet;
				case TalmeVio.Model.Borders.BorderStyles.Dotted: return MSC.ChartDashStyle.Dot;
				case TalmeVio.Model.Borders.BorderStyles.Dashed: return MSC.ChartDashStyle.Dash;
				default: return MSC.ChartDashStyle.Solid;
			}
		}
	}

	/// <summary>
	/// A chart area of the web chart with its four axes; the axis wrappers are kept, so values held
	/// on them last.
	/// </summary>
	public class ChartArea : TalmeVio.Model.Charting.ChartArea
	{
		/// <summary>
		/// Internal so that equality can compare the control area by reference.
		/// </summary>
		internal readonly MSC.ChartArea _area;
		/// <summary>
		/// Made once per area wrapper, so values kept on an Axis wrapper stay with it.
		/// </summary>
		readonly Axis _axisX, _axisY, _axisX2, _axisY2;

		internal ChartArea(MSC.ChartArea area)
		{
			_area = area;
			// Each wrapper is given its model axis name here, and the Type property reports it
			// later.
			_axisX = new Axis(area.AxisX, TalmeVio.Model.Charting.AxisName.X);
			_axisY = new Axis(area.AxisY, TalmeVio.Model.Charting.AxisName.Y);
			_axisX2 = new Axis(area.AxisX2, TalmeVio.Model.Charting.AxisName.X2);
			_axisY2 = new Axis(area.AxisY2, TalmeVio.Model.Charting.AxisName.Y2);
		}

		public override string Name
		{
			get { return _area.Name; }
			set { _area.Name = value; }
		}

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

		public override RectangleF Position
		{
			// The position is converted in both directions by Chart.Convert, which copies the four
			// numbers unchanged.
			get { return Chart.Convert(_area.Position); }
			set { _area.Position = Chart.Convert(value); }
		}

		public override RectangleF InnerPlotPosition
		{
			get { return Chart.Convert(_area.InnerPlotPosition); }
			set { _area.InnerPlotPosition = Chart.Convert(value); }
		}

		/// <summary>
		/// Two wrappers are equal when they wrap the same control area, and the hash code comes
		/// from that area, so any two wrappers of one area behave as the same key.
		/// </summary>
		public override bool Equals(TalmeVio.Model.Charting.ChartArea o) => o is ChartArea a && a._area == _area;
		public override bool Equals(object obj) => obj is ChartArea a && a._area == _area;
		public override int GetHashCode() => _area.GetHashCode();
	}

	/// <summary>
	/// The chart areas of the web chart; each area's wrapper is made on first access and kept
	/// (wrappers compare equal by the area they wrap).
	/// </summary>
	public class ChartAreaCollection : TalmeVio.Model.Charting.ChartAreaCollection
	{
		readonly MSC.ChartAreaCollection _areas;
		/// <summary>
		/// Maps each control area to its wrapper, so indexing by position or by name gives one
		/// wrapper, with its axes, for each area.
		/// </summary>
		readonly System.Collections.Generic.Dictionary<MSC.ChartArea, ChartArea> _wrappers = new System.Collections.Generic.Dictionary<MSC.ChartArea, ChartArea>();

		internal ChartAreaCollection(MSC.ChartAreaCollection areas)
		{
			_areas = areas;
		}

		ChartArea Wrap(MSC.ChartArea area)
		{
			// Add, both indexers and any later access all go through this lookup, so a new wrapper
			// is made only when the area is met for the first time.
			if (!_wrappers.TryGetValue(area, out ChartArea a))
				_wrappers.Add(area, a = new ChartArea(area));
			return a;
		}

		public override TalmeVio.Model.Charting.ChartArea Add(string name) => Wrap(_areas.Add(name));
		public override int Count => _areas.Count;
		public override TalmeVio.Model.Charting.ChartArea this[int index] => Wrap(_areas[index]);
		public override TalmeVio.Model.Charting.ChartArea this[string name] => Wrap(_areas[name]);

		public override void Clear()
		{
			// Both are cleared together so the cache does not keep wrappers for removed areas.
			// Clear is the only place where the cache is emptied.
			_areas.Clear();
			_wrappers.Clear();
		}
	}

	/// <summary>
	/// An axis of a web chart area.
	/// </summary>
	public class Axis : TalmeVio.Model.Charting.Axis
	{
		internal readonly MSC.Axis _axis;
		/// <summary>
		/// The axis name comes from the owning area, not from the control axis.
		/// </summary>
		readonly TalmeVio.Model.Charting.AxisName _type;

		internal Axis(MSC.Axis axis, TalmeVio.Model.Charting.AxisName type)
		{
			_axis = axis;
			_type = type;
		}

		/// <summary>
		/// Returns the name given at construction.
		/// </summary>
		public override TalmeVio.Model.Charting.AxisName Type => _type;

		public override TalmeVio.Model.Charting.AxisEnabled Enabled
		{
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

		/// <summary>
		/// Goes through the dash-style mapping, so DashDot styles read as Dashed.
		/// </summary>
		public override TalmeVio.Model.Borders.BorderStyles LineStyle
		{
			get { return Chart.Convert(_axis.LineDashStyle); }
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
			set { _axis.LabelAutoFitStyle = Chart.Convert(value); }
		}

		/// <summary>
		/// These sub-objects get a new wrapper on each read, so unlike axes they are not the same
		/// object from one read to the next.
		/// </summary>
		public override TalmeVio.Model.Charting.LabelStyle LabelStyle => new LabelStyle(_axis.LabelStyle);
		public override TalmeVio.Model.Charting.GridLine MajorGrid => new GridLine(_axis.MajorGrid);
		public override TalmeVio.Model.Charting.GridLine MinorGrid => new GridLine(_axis.MinorGrid);
		public override TalmeVio.Model.Charting.TickMark MajorTickMark => new TickMark(_axis.MajorTickMark);
		public override TalmeVio.Model.Charting.TickMark MinorTickMark => new TickMark(_axis.MinorTickMark);
		public override TalmeVio.Model.Charting.CustomLabelCollection CustomLabels => new CustomLabelCollection(_axis.CustomLabels);

		public override bool Equals(TalmeVio.Model.Charting.Axis o) => o is Axis a && a._axis == _axis;
		public override bool Equals(object obj) => obj is Axis a && a._axis == _axis;
		public override int GetHashCode() => _axis.GetHashCode();
	}

	/// <summary>
	/// The custom labels of a web chart axis.
	/// </summary>
	public class CustomLabelCollection : TalmeVio.Model.Charting.CustomLabelCollection
	{
		readonly MSC.CustomLabelsCollection _labels;

		internal CustomLabelCollection(MSC.CustomLabelsCollection labels)
		{
			_labels = labels;
		}

		/// <summary>
		/// Returns a new wrapper around the label the control has just added.
		/// </summary>
		public override TalmeVio.Model.Charting.CustomLabel Add(double fromPosition, double toPosition, string text) => new CustomLabel(_labels.Add(fromPosition, toPosition, text));
	}

	/// <summary>
	/// A custom label of a web chart axis.
	/// </summary>
	public class CustomLabel : TalmeVio.Model.Charting.CustomLabel
	{
		readonly MSC.CustomLabel _label;

		internal CustomLabel(MSC.CustomLabel label)
		{
			_label = label;
		}

		/// <summary>
		/// The tag is stored on the control label itself, so it outlives this wrapper.
		/// </summary>
		public override object Tag
		{
			get { return _label.Tag; }
			set { _label.Tag = value; }
		}
	}
}
