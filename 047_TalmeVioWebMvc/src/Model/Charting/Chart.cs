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

		protected override void Render(HtmlTextWriter writer)
		{
			CultureInfo old = Thread.CurrentThread.CurrentCulture;
			if (CurrentCulture != null)
				Thread.CurrentThread.CurrentCulture = CurrentCulture;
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
		readonly SeriesCollection _series;
		readonly ChartAreaCollection _areas;
		readonly LegendCollection _legends;
		readonly TitleCollection _titles;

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
			get { return new SizeF((float)ChartControl.Width.Value, (float)ChartControl.Height.Value); }
			set
			{
				ChartControl.Width = new System.Web.UI.WebControls.Unit(value.Width);
				ChartControl.Height = new System.Web.UI.WebControls.Unit(value.Height);
			}
		}

		public override void Dispose()
		{
			ChartControl.Dispose();
		}

		/// <summary>
		/// Maps an enum value to the member of the same name in T, or to fallback when T has none.
		/// </summary>
		static T Map<T>(System.Enum value, T fallback) where T : struct
		{
			return System.Enum.TryParse(value.ToString(), out T result) && System.Enum.IsDefined(typeof(T), result) ? result : fallback;
		}

		internal static RectangleF Convert(MSC.ElementPosition p) => new RectangleF(p.X, p.Y, p.Width, p.Height);
		internal static MSC.ElementPosition Convert(RectangleF r) => new MSC.ElementPosition(r.X, r.Y, r.Width, r.Height);

		internal static TalmeVio.Model.Charting.DateTimeIntervalType Convert(MSC.DateTimeIntervalType v) => Map(v, TalmeVio.Model.Charting.DateTimeIntervalType.Auto);
		internal static MSC.DateTimeIntervalType Convert(TalmeVio.Model.Charting.DateTimeIntervalType v) => Map(v, MSC.DateTimeIntervalType.Auto);

		internal static TalmeVio.Model.Charting.TickMarkStyle Convert(MSC.TickMarkStyle v) => v == MSC.TickMarkStyle.None ? TalmeVio.Model.Charting.TickMarkStyle.None : TalmeVio.Model.Charting.TickMarkStyle.Outside;
		internal static MSC.TickMarkStyle Convert(TalmeVio.Model.Charting.TickMarkStyle v) => v == TalmeVio.Model.Charting.TickMarkStyle.None ? MSC.TickMarkStyle.None : MSC.TickMarkStyle.OutsideArea;

		internal static TalmeVio.Model.Charting.ChartValueType Convert(MSC.ChartValueType v) => Map(v, TalmeVio.Model.Charting.ChartValueType.Double);
		internal static MSC.ChartValueType Convert(TalmeVio.Model.Charting.ChartValueType v) => Map(v, MSC.ChartValueType.Auto);

		internal static TalmeVio.Model.Charting.AxisType Convert(MSC.AxisType v) => v == MSC.AxisType.Secondary ? TalmeVio.Model.Charting.AxisType.Secondary : TalmeVio.Model.Charting.AxisType.Primary;
		internal static MSC.AxisType Convert(TalmeVio.Model.Charting.AxisType v) => v == TalmeVio.Model.Charting.AxisType.Secondary ? MSC.AxisType.Secondary : MSC.AxisType.Primary;

		internal static TalmeVio.Model.Charting.SeriesChartType Convert(MSC.SeriesChartType v) => Map(v, TalmeVio.Model.Charting.SeriesChartType.Column);
		/// <summary>The control has no joined scatter, so ScatterLine is drawn as a line.</summary>
		internal static MSC.SeriesChartType Convert(TalmeVio.Model.Charting.SeriesChartType v) => Map(v, MSC.SeriesChartType.Line);

		internal static TalmeVio.Model.Charting.MarkerStyle Convert(MSC.MarkerStyle v) => v == MSC.MarkerStyle.Star5 ? TalmeVio.Model.Charting.MarkerStyle.Star : Map(v, TalmeVio.Model.Charting.MarkerStyle.None);
		internal static MSC.MarkerStyle Convert(TalmeVio.Model.Charting.MarkerStyle v) => v == TalmeVio.Model.Charting.MarkerStyle.Star ? MSC.MarkerStyle.Star5 : Map(v, MSC.MarkerStyle.None);

		internal static TalmeVio.Model.Charting.GradientStyle Convert(MSC.GradientStyle v) => Map(v, TalmeVio.Model.Charting.GradientStyle.None);
		internal static MSC.GradientStyle Convert(TalmeVio.Model.Charting.GradientStyle v) => Map(v, MSC.GradientStyle.None);

		internal static TalmeVio.Model.Charting.ChartHatchStyle Convert(MSC.ChartHatchStyle v) => TalmeVio.Model.Charting.ChartHatchStyle.None;
		internal static MSC.ChartHatchStyle Convert(TalmeVio.Model.Charting.ChartHatchStyle v) => MSC.ChartHatchStyle.None;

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
	/// A chart area of the web chart with its four axes.
	/// </summary>
	public class ChartArea : TalmeVio.Model.Charting.ChartArea
	{
		internal readonly MSC.ChartArea _area;

		internal ChartArea(MSC.ChartArea area)
		{
			_area = area;
		}

		public override string Name
		{
			get { return _area.Name; }
			set { _area.Name = value; }
		}

		public override TalmeVio.Model.Charting.Axis AxisX => new Axis(_area.AxisX, TalmeVio.Model.Charting.AxisName.X);
		public override TalmeVio.Model.Charting.Axis AxisY => new Axis(_area.AxisY, TalmeVio.Model.Charting.AxisName.Y);
		public override TalmeVio.Model.Charting.Axis AxisX2 => new Axis(_area.AxisX2, TalmeVio.Model.Charting.AxisName.X2);
		public override TalmeVio.Model.Charting.Axis AxisY2 => new Axis(_area.AxisY2, TalmeVio.Model.Charting.AxisName.Y2);

		public override bool Equals(TalmeVio.Model.Charting.ChartArea o) => o is ChartArea a && a._area == _area;
		public override bool Equals(object obj) => obj is ChartArea a && a._area == _area;
		public override int GetHashCode() => _area.GetHashCode();
	}

	/// <summary>
	/// The chart areas of the web chart; each lookup wraps the control's area afresh (wrappers
	/// compare equal by the area they wrap).
	/// </summary>
	public class ChartAreaCollection : TalmeVio.Model.Charting.ChartAreaCollection
	{
		readonly MSC.ChartAreaCollection _areas;

		internal ChartAreaCollection(MSC.ChartAreaCollection areas)
		{
			_areas = areas;
		}

		public override TalmeVio.Model.Charting.ChartArea Add(string name) => new ChartArea(_areas.Add(name));
		public override int Count => _areas.Count;
		public override TalmeVio.Model.Charting.ChartArea this[int index] => new ChartArea(_areas[index]);
		public override TalmeVio.Model.Charting.ChartArea this[string name] => new ChartArea(_areas[name]);
		public override void Clear() => _areas.Clear();
	}

	/// <summary>
	/// An axis of a web chart area.
	/// </summary>
	public class Axis : TalmeVio.Model.Charting.Axis
	{
		internal readonly MSC.Axis _axis;
		readonly TalmeVio.Model.Charting.AxisName _type;

		internal Axis(MSC.Axis axis, TalmeVio.Model.Charting.AxisName type)
		{
			_axis = axis;
			_type = type;
		}

		public override TalmeVio.Model.Charting.AxisName Type => _type;

		public override bool Enabled
		{
			get { return _axis.Enabled != MSC.AxisEnabled.False; }
			set { _axis.Enabled = value ? MSC.AxisEnabled.True : MSC.AxisEnabled.False; }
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

		public override bool Equals(TalmeVio.Model.Charting.Axis o) => o is Axis a && a._axis == _axis;
		public override bool Equals(object obj) => obj is Axis a && a._axis == _axis;
		public override int GetHashCode() => _axis.GetHashCode();
	}
}
