// Stand-in for the framework's System.Web.DataVisualization (the ASP.NET chart control, namespace
// System.Web.UI.DataVisualization.Charting), which Mono lacks. It is a renderer and is not rebuilt: charts, areas, axes,
// series, points, titles and legends hold the values the product sets and reads, data binding fills the points, and
// nothing is drawn (Render writes nothing, Paint paints nothing, SaveImage saves a blank image of the chart's size).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace System.Web.UI.DataVisualization.Charting
{
	public enum AxisEnabled { Auto = 0, True, False }

	public enum AxisType { Primary = 0, Secondary }

	public enum ChartDashStyle { NotSet = 0, Dash, Dot, Solid }

	public enum ChartHatchStyle { None = 0 }

	public enum ChartImageFormat { Png }

	public enum ChartImageType { Png }

	public enum ChartValueType { Auto = 0, Double, String, DateTime, Date, Time }

	public enum DateTimeIntervalType { Auto = 0, Number, Years, Months, Weeks, Days, Hours, Minutes, Seconds, Milliseconds, NotSet }

	public enum GradientStyle { None = 0, LeftRight, TopBottom, Center, DiagonalLeft, DiagonalRight, HorizontalCenter, VerticalCenter }

	public enum ImageStorageMode { UseImageLocation }

	[Flags]
	public enum LabelAutoFitStyles { None = 0, DecreaseFont = 2, LabelsAngleStep90 = 32 }

	public enum MarkerStyle { None = 0, Square, Circle, Diamond, Triangle, Cross, Star5 }

	public enum RenderType { BinaryStreaming, ImageMap }

	public enum SeriesChartType
	{
		Point = 0, FastPoint, Bubble, Line, Spline, StepLine, FastLine, Bar, StackedBar, StackedBar100, Column, StackedColumn,
		StackedColumn100, Area, SplineArea, StackedArea, StackedArea100, Pie, Doughnut, Stock, Candlestick, Range, SplineRange,
		RangeBar, RangeColumn, Radar, Polar, ErrorBar, BoxPlot, Renko, ThreeLineBreak, Kagi, PointAndFigure, Funnel, Pyramid
	}

	public enum TickMarkStyle { None = 0, OutsideArea }

	public abstract class ChartElement
	{
		public object Tag { get; set; }
	}

	public abstract class ChartNamedElement : ChartElement
	{
		public virtual string Name { get; set; } = "";
	}

	/// <summary>Elements in order, found by name too.</summary>
	public class ChartNamedElementCollection<T> : Collection<T> where T : ChartNamedElement
	{
		/// <summary>
		/// Names are not checked when an element is added here, so two elements may share a name
		/// and this indexer returns the first of them; the chart control refuses a duplicate name
		/// with an ArgumentException.
		/// </summary>
		public T this[string name] => this.FirstOrDefault(e => e.Name == name) ?? throw new ArgumentException("No chart element is named '" + name + "'.", nameof(name));
	}

	/// <summary>
	/// The web chart control. It holds its areas, series, legends and titles, and draws nothing.
	/// </summary>
	public class Chart : WebControl
	{
		public ChartAreaCollection ChartAreas { get; } = new ChartAreaCollection();
		public SeriesCollection Series { get; } = new SeriesCollection();
		public LegendCollection Legends { get; } = new LegendCollection();
		public TitleCollection Titles { get; } = new TitleCollection();
		public GradientStyle BackGradientStyle { get; set; }
		public ChartHatchStyle BackHatchStyle { get; set; }
		public Color BackSecondaryColor { get; set; }
		public string ImageLocation { get; set; }
		public ImageStorageMode ImageStorageMode { get; set; }
		public ChartImageType ImageType { get; set; }
		public bool IsMapEnabled { get; set; } = true;
		public RenderType RenderType { get; set; }

		/// <summary>Draws nothing: no chart image is made here.</summary>
		protected override void Render(HtmlTextWriter writer) { }

		/// <summary>Paints nothing on the graphics.</summary>
		public void Paint(Graphics graphics, Rectangle position) { }

		/// <summary>Saves a blank PNG image of the chart's size.</summary>
		public void SaveImage(Stream imageStream, ChartImageFormat format)
		{
			int width = Width.IsEmpty ? 300 : Math.Max(1, (int)Width.Value), height = Height.IsEmpty ? 300 : Math.Max(1, (int)Height.Value);
			using (var image = new Bitmap(width, height))
			{
				using (var graphics = Graphics.FromImage(image))
				{
					graphics.Clear(BackColor.IsEmpty ? Color.White : BackColor);
					Paint(graphics, new Rectangle(0, 0, width, height));
				}
				image.Save(imageStream, ImageFormat.Png);
			}
		}
	}

	public class ChartArea : ChartNamedElement
	{
		public ChartArea(string name) { Name = name; }
		public Axis AxisX { get; } = new Axis();
		public Axis AxisY { get; } = new Axis();
		/// <summary>
		/// The secondary axes start disabled here, whereas in the chart control every axis, X2 and
		/// Y2 included, defaults to Auto.
		/// </summary>
		public Axis AxisX2 { get; } = new Axis { Enabled = AxisEnabled.False };
		public Axis AxisY2 { get; } = new Axis { Enabled = AxisEnabled.False };
		public Color BackColor { get; set; }
		public GradientStyle BackGradientStyle { get; set; }
		public ChartHatchStyle BackHatchStyle { get; set; }
		public Color BackSecondaryColor { get; set; }
		public ElementPosition Position { get; set; } = new ElementPosition();
		public ElementPosition InnerPlotPosition { get; set; } = new ElementPosition();
	}

	public class ChartAreaCollection : ChartNamedElementCollection<ChartArea>
	{
		public ChartArea Add(string name)
		{
			var area = new ChartArea(name);
			Add(area);
			return area;
		}
	}

	/// <summary>A position in percent of the chart; all zero means automatic.</summary>
	public class ElementPosition : ChartElement
	{
		public ElementPosition() { }
		public ElementPosition(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
		public float X { get; set; }
		public float Y { get; set; }
		public float Width { get; set; }
		public float Height { get; set; }
	}

	public class Axis : ChartNamedElement
	{
		public AxisEnabled Enabled { get; set; }
		public double Minimum { get; set; } = double.NaN;
		public double Maximum { get; set; } = double.NaN;
		public double Interval { get; set; }
		public DateTimeIntervalType IntervalType { get; set; }
		public double IntervalOffset { get; set; }
		public DateTimeIntervalType IntervalOffsetType { get; set; }
		public double Crossing { get; set; } = double.NaN;
		public bool IsReversed { get; set; }
		public bool IsMarginVisible { get; set; } = true;
		public bool IsMarksNextToAxis { get; set; } = true;
		public Color LineColor { get; set; } = Color.Black;
		public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
		public int LineWidth { get; set; } = 1;
		public LabelAutoFitStyles LabelAutoFitStyle { get; set; }
		public LabelStyle LabelStyle { get; set; } = new LabelStyle();
		public Grid MajorGrid { get; set; } = new Grid();
		public Grid MinorGrid { get; set; } = new Grid { Enabled = false };
		public TickMark MajorTickMark { get; set; } = new TickMark();
		public TickMark MinorTickMark { get; set; } = new TickMark { Enabled = false };
		public CustomLabelsCollection CustomLabels { get; } = new CustomLabelsCollection();
	}

	public class Grid
	{
		public bool Enabled { get; set; } = true;
		public double Interval { get; set; } = double.NaN;
		public DateTimeIntervalType IntervalType { get; set; } = DateTimeIntervalType.NotSet;
		public double IntervalOffset { get; set; } = double.NaN;
		public DateTimeIntervalType IntervalOffsetType { get; set; } = DateTimeIntervalType.NotSet;
		public Color LineColor { get; set; } = Color.Black;
		public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
		public int LineWidth { get; set; } = 1;
	}

	public class TickMark : Grid
	{
		public TickMarkStyle TickMarkStyle { get; set; } = TickMarkStyle.OutsideArea;
		public float Size { get; set; } = 1;
	}

	public class LabelStyle
	{
		Font _font;
		public int Angle { get; set; }
		public bool Enabled { get; set; } = true;
		public Font Font { get => _font ?? (_font = new Font(FontFamily.GenericSansSerif, 8f)); set => _font = value; }
		public Color ForeColor { get; set; } = Color.Black;
		public string Format { get; set; } = "";
		public double Interval { get; set; } = double.NaN;
		public DateTimeIntervalType IntervalType { get; set; } = DateTimeIntervalType.NotSet;
		public double IntervalOffset { get; set; } = double.NaN;
		public DateTimeIntervalType IntervalOffsetType { get; set; } = DateTimeIntervalType.NotSet;
		public bool IsEndLabelVisible { get; set; } = true;
		public bool IsStaggered { get; set; }
		public bool TruncatedLabels { get; set; }
	}

	/// <summary>An axis label; its position and text are not kept, as nothing draws or reads them.</summary>
	public class CustomLabel : ChartNamedElement
	{
		public string MapAreaAttributes { get; set; } = "";
	}

	public class CustomLabelsCollection : Collection<CustomLabel>
	{
		public CustomLabel Add(double fromPosition, double toPosition, string text)
		{
			var label = new CustomLabel();
			Add(label);
			return label;
		}
	}

	public class Legend : ChartNamedElement
	{
		public Legend(string name) { Name = name; }
		public bool Enabled { get; set; } = true;
	}

	public class LegendCollection : ChartNamedElementCollection<Legend>
	{
		public Legend Add(string name)
		{
			var legend = new Legend(name);
			Add(legend);
			return legend;
		}
	}

	public class Title : ChartNamedElement
	{
		Font _font;
		public string Text { get; set; } = "";
		public Font Font { get => _font ?? (_font = new Font(FontFamily.GenericSansSerif, 8f)); set => _font = value; }
		public Color ForeColor { get; set; } = Color.Black;
		public Color BackColor { get; set; }
		public ContentAlignment Alignment { get; set; } = ContentAlignment.MiddleCenter;
		public ElementPosition Position { get; set; } = new ElementPosition();
		public bool Visible { get; set; } = true;
		public string MapAreaAttributes { get; set; } = "";
	}

	public class TitleCollection : ChartNamedElementCollection<Title>
	{
		/// <summary>Adds a title named <paramref name="name"/>.</summary>
		public Title Add(string name)
		{
			var title = new Title { Name = name };
			Add(title);
			return title;
		}
	}

	/// <summary>
	/// The look of a series or a point, and its custom properties ("Name=Value, Name=Value").
	/// </summary>
	public class DataPointCustomProperties : ChartNamedElement
	{
		readonly Dictionary<string, string> _custom = new Dictionary<string, string>(StringComparer.Ordinal);
		Font _font;

		public string AxisLabel { get; set; } = "";
		public GradientStyle BackGradientStyle { get; set; }
		public ChartHatchStyle BackHatchStyle { get; set; }
		public Color BackSecondaryColor { get; set; }
		public Color BorderColor { get; set; }
		public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
		public int BorderWidth { get; set; } = 1;
		public Color Color { get; set; }
		public Font Font { get => _font ?? (_font = new Font(FontFamily.GenericSansSerif, 8f)); set => _font = value; }
		public string Label { get; set; } = "";
		public Color LabelBackColor { get; set; }
		public Color LabelForeColor { get; set; } = Color.Black;
		public string MapAreaAttributes { get; set; } = "";
		public Color MarkerBorderColor { get; set; }
		public int MarkerBorderWidth { get; set; } = 1;
		public Color MarkerColor { get; set; }
		public string MarkerImage { get; set; } = "";
		public Color MarkerImageTransparentColor { get; set; }
		public int MarkerSize { get; set; } = 5;
		public MarkerStyle MarkerStyle { get; set; }
		public string ToolTip { get; set; } = "";

		public string this[string name]
		{
			get => GetCustomProperty(name);
			set => SetCustomProperty(name, value);
		}

		public string GetCustomProperty(string name) => _custom.TryGetValue(name, out string value) ? value : null;
		public void SetCustomProperty(string name, string propertyValue) => _custom[name] = propertyValue;
		public bool IsCustomPropertySet(string name) => _custom.ContainsKey(name);
		public void DeleteCustomProperty(string name) => _custom.Remove(name);

		/// <summary>Puts the look back to its defaults (and drops the custom properties).</summary>
		public void SetDefault(bool clearAll)
		{
			var defaults = new DataPointCustomProperties();
			AxisLabel = defaults.AxisLabel; BackGradientStyle = defaults.BackGradientStyle; BackHatchStyle = defaults.BackHatchStyle;
			BackSecondaryColor = defaults.BackSecondaryColor; BorderColor = defaults.BorderColor; BorderDashStyle = defaults.BorderDashStyle;
			BorderWidth = defaults.BorderWidth; Color = defaults.Color; _font = null; Label = defaults.Label; LabelBackColor = defaults.LabelBackColor;
			LabelForeColor = defaults.LabelForeColor; MapAreaAttributes = defaults.MapAreaAttributes; MarkerBorderColor = defaults.MarkerBorderColor;
			MarkerBorderWidth = defaults.MarkerBorderWidth; MarkerColor = defaults.MarkerColor; MarkerImage = defaults.MarkerImage;
			MarkerImageTransparentColor = defaults.MarkerImageTransparentColor; MarkerSize = defaults.MarkerSize; MarkerStyle = defaults.MarkerStyle;
			ToolTip = defaults.ToolTip;
			if (clearAll)
				_custom.Clear();
		}
	}

	public class DataPoint : DataPointCustomProperties
	{
		public double XValue { get; set; }
		public double[] YValues { get; set; } = new double[1];
		public bool IsEmpty { get; set; }
	}

	/// <summary>
	/// The points of a series. X values that are no numbers (or dates) become the points' axis labels, as the control does.
	/// </summary>
	public class DataPointCollection : Collection<DataPoint>
	{
		readonly Series _series;

		internal DataPointCollection(Series series) { _series = series; }

		public int AddXY(double xValue, double yValue) => AddPoint(xValue, new object[] { yValue });
		public int AddXY(object xValue, params object[] yValue) => AddPoint(xValue, yValue);
		public int AddY(double yValue) => AddPoint(null, new object[] { yValue });
		public int AddY(params object[] yValue) => AddPoint(null, yValue);

		int AddPoint(object x, object[] y)
		{
			var point = new DataPoint();
			if (x != null)
			{
				if (TryNumber(x, out double number))
					point.XValue = number;
				else
					point.AxisLabel = Convert.ToString(x, CultureInfo.CurrentCulture);
			}
			point.YValues = new double[Math.Max(_series.YValuesPerPoint, y.Length)];
			point.IsEmpty = y.Length == 0;
			for (int i = 0; i < y.Length; i++)
				if (TryNumber(y[i], out double value))
					point.YValues[i] = value;
				else
					point.IsEmpty = true;
			Add(point);
			return Count - 1;
		}

		static bool TryNumber(object value, out double number)
		{
			number = 0;
			if (value == null || value is DBNull || value is string)
				return false;
			if (value is DateTime date)
			{
				number = date.ToOADate();
				return true;
			}
			try
			{
				number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
				return true;
			}
			catch (InvalidCastException) { return false; }
			catch (FormatException) { return false; }
		}

		/// <summary>One point per item of the data source; fields are read by name (several Y fields separated by commas).</summary>
		public void DataBind(IEnumerable dataSource, string xField, string yFields, string otherFields)
		{
			// otherFields is never read here, whereas the chart control uses it to set further
			// point properties, such as labels or tooltips, from fields of each data item.
			Clear();
			string[] y = yFields.Split(',').Select(f => f.Trim()).ToArray();
			foreach (object item in dataSource)
				AddPoint(string.IsNullOrEmpty(xField) ? null : DataBinder.Eval(item, xField), y.Select(f => DataBinder.Eval(item, f)).ToArray());
		}

		public void DataBindXY(IEnumerable xValue, params IEnumerable[] yValues) => Bind(xValue, null, yValues, null);
		public void DataBindXY(IEnumerable xValue, string xField, IEnumerable yValue, string yFields) => Bind(xValue, xField, new[] { yValue }, yFields);
		public void DataBindY(params IEnumerable[] yValue) => Bind(null, null, yValue, null);
		public void DataBindY(IEnumerable yValue, string yFields) => Bind(null, null, new[] { yValue }, yFields);

		void Bind(IEnumerable xValues, string xField, IEnumerable[] yValues, string yFields)
		{
			Clear();
			object[] x = xValues?.Cast<object>().Select(v => string.IsNullOrEmpty(xField) ? v : DataBinder.Eval(v, xField)).ToArray();
			string[] fields = string.IsNullOrEmpty(yFields) ? null : yFields.Split(',').Select(f => f.Trim()).ToArray();
			var y = new List<object[]>();
			foreach (IEnumerable values in yValues)
			{
				var items = values.Cast<object>().ToArray();
				if (fields == null)
					y.Add(items);
				else
					foreach (string field in fields)
						y.Add(items.Select(v => DataBinder.Eval(v, field)).ToArray());
			}
			int count = y.Count == 0 ? 0 : y.Min(values => values.Length);
			for (int i = 0; i < count; i++)
				AddPoint(x != null && i < x.Length ? x[i] : null, y.Select(values => values[i]).ToArray());
		}
	}

	public class Series : DataPointCustomProperties
	{
		public Series() { Points = new DataPointCollection(this); }
		public Series(string name) : this() { Name = name; }
		public string ChartArea { get; set; } = "";
		public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
		public string Legend { get; set; } = "";
		public DataPointCollection Points { get; }
		public AxisType XAxisType { get; set; }
		public AxisType YAxisType { get; set; }
		public ChartValueType XValueType { get; set; }
		public ChartValueType YValueType { get; set; }
		public int YValuesPerPoint { get; set; } = 1;
	}

	public class SeriesCollection : ChartNamedElementCollection<Series>
	{
		public Series Add(string name)
		{
			var series = new Series(name);
			Add(series);
			return series;
		}
	}
}
