// Stand-in for GemBox.Spreadsheet charts (namespace GemBox.Spreadsheet.Charts): charts hold their type, series,
// labels and formatting values; nothing renders them. A chart's data lives in its own worksheet.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GemBox.Spreadsheet.Charts
{
	public enum ChartType { Area, Bar, Column, Doughnut, Line, Pie, Scatter, Combo }
	public enum ChartGrouping { Standard, Stacked, PercentStacked, Clustered }
	public enum AxisType { Category, Value, Date }
	public enum AxisLabelsPosition { NextToAxis, High, Low, None }
	public enum TickMarkType { None, Inside, Outside, Cross }
	public enum MarkerType { None, Automatic, Circle, Square, Diamond, Triangle }
	public enum EmptyValuesPlottedAs { Gap, Zero, ConnectedWithLine }
	public enum ChartLegendPosition { Right, Left, Top, Bottom, TopRight }
	public enum ChartTitleDirection { Horizontal, Rotated90, Rotated270, Stacked }

	/// <summary>Formatting values are carried from chart to chart as these holders.</summary>
	public class ChartFillFormat { }
	public class ChartLineFormat { }
	public class ChartTextFormat { }
	public class ChartTextBoxFormat { public int Rotation { get; set; } }

	public class ChartTitle
	{
		public bool AllowOverlap { get; set; }
		public ChartTitleDirection Direction { get; set; }
		public ChartFillFormat Fill { get; set; }
		public bool IsVisible { get; set; }
		public ChartLineFormat Outline { get; set; }
		public string Text { get; set; }
		public string DisplayText => Text;
		public ChartTextFormat TextFormat { get; set; }
	}

	public class ChartLegend
	{
		public bool AllowOverlap { get; set; }
		public ChartFillFormat Fill { get; set; }
		public bool IsVisible { get; set; } = true;
		public ChartLineFormat Outline { get; set; }
		public ChartLegendPosition Position { get; set; }
		public ChartTextFormat TextFormat { get; set; }
	}

	public class ChartPlotArea { public ChartFillFormat Fill { get; set; } public ChartLineFormat Outline { get; set; } }
	public class ChartGridlines { public ChartFillFormat Fill { get; set; } public bool IsVisible { get; set; } public ChartLineFormat Outline { get; set; } }

	public class ChartAxis
	{
		public AxisType AxisType { get; protected set; }
		/// <summary>An axis of the given type taking this axis' place.</summary>
		public ChartAxis ChangeAxisType(AxisType type) => type == AxisType ? this : type == AxisType.Value ? new ValueAxis() : (ChartAxis)new CategoryAxis { AxisType = type };
		public ChartFillFormat Fill { get; set; }
		public bool IsVisible { get; set; } = true;
		public AxisLabelsPosition LabelsPosition { get; set; }
		public ChartGridlines MajorGridlines { get; } = new ChartGridlines();
		public ChartGridlines MinorGridlines { get; } = new ChartGridlines();
		public TickMarkType MajorTickMarkType { get; set; }
		public TickMarkType MinorTickMarkType { get; set; }
		public string NumberFormat { get; set; }
		public ChartLineFormat Outline { get; set; }
		public bool ReverseOrder { get; set; }
		public ChartTextBoxFormat TextBoxFormat { get; set; } = new ChartTextBoxFormat();
		public ChartTextFormat TextFormat { get; set; }
		public ChartTitle Title { get; } = new ChartTitle();
	}

	public class CategoryAxis : ChartAxis
	{
		public int LabelsInterval { get; set; } = 1;
		public bool MultiLevelLabels { get; set; }
		public int TickMarksInterval { get; set; } = 1;
	}

	public class ValueAxis : ChartAxis
	{
		public ValueAxis() { AxisType = AxisType.Value; }
		public double? MajorUnit { get; set; }
		public double? Maximum { get; set; }
		public double? Minimum { get; set; }
		public double? MinorUnit { get; set; }
	}

	public class ChartAxes
	{
		public bool IsVisible { get; set; } = true;
		public ChartAxis Horizontal { get; } = new CategoryAxis();
		public ChartAxis Vertical { get; } = new ValueAxis();
		public ChartAxis HorizontalCategory => Horizontal as CategoryAxis;
		public ChartAxis VerticalCategory => Vertical as CategoryAxis;
		/// <summary>
		/// Both date axes are always null in this stub, even on a date axis, while
		/// GemBox.Spreadsheet gives the axis there when it is of date type.
		/// </summary>
		public ChartAxis HorizontalDate => null;
		public ChartAxis VerticalDate => null;
	}

	public class ChartDataPoint { public ChartFillFormat Fill { get; set; } public bool InvertIfNegative { get; set; } public ChartLineFormat Outline { get; set; } }

	public class ChartDataPointCollection : IEnumerable<ChartDataPoint>
	{
		readonly List<ChartDataPoint> _points = new List<ChartDataPoint>();
		public ChartDataPoint this[int index] { get { while (_points.Count <= index) _points.Add(new ChartDataPoint()); return _points[index]; } }
		public IEnumerator<ChartDataPoint> GetEnumerator() => _points.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class ChartSeries
	{
		internal ExcelChart Chart;
		public string Name { get; set; }
		public string ValuesReference { get; set; }
		/// <summary>The values the reference points at in the chart's worksheet.</summary>
		public IEnumerable<object> Values
		{
			get
			{
				var r = ValuesReference?.Split('!').Last().Replace("$", "");
				if (string.IsNullOrEmpty(r) || Chart == null) yield break;
				foreach (var c in Chart.Worksheet.X.Range(r).Cells()) yield return new ExcelCell(Chart.Worksheet, c).Value;
			}
		}
		public ChartFillFormat Fill { get; set; }
		public bool IsLegendEntryVisible { get; set; } = true;
		public ChartLineFormat Outline { get; set; }
		public ChartDataPointCollection DataPoints { get; } = new ChartDataPointCollection();
	}

	public class ChartMarker { public ChartFillFormat Fill { get; set; } public MarkerType MarkerType { get; set; } public ChartLineFormat Outline { get; set; } public int Size { get; set; } = 5; }
	public class MarkerChartSeries : ChartSeries { public ChartMarker Marker { get; } = new ChartMarker(); }

	public class ChartSeriesCollection : List<ChartSeries>
	{
		readonly ExcelChart _chart;
		internal ChartSeriesCollection(ExcelChart chart) { _chart = chart; }
		public ChartSeries Add(string name, string valuesReference)
		{
			var s = _chart.ChartType == ChartType.Line || _chart.ChartType == ChartType.Scatter ? new MarkerChartSeries() : new ChartSeries();
			s.Chart = _chart; s.Name = name; s.ValuesReference = valuesReference;
			Add(s);
			return s;
		}
	}

	public class ChartMetadata { public string Name { get; set; } }

	public class ExcelChart
	{
		protected ExcelChart(ChartType type) { ChartType = type; Series = new ChartSeriesCollection(this); }
		/// <summary>A chart of the type, with an empty worksheet of its own for its data.</summary>
		public static ExcelChart Create(ChartType type)
		{
			ExcelChart c = type switch
			{
				ChartType.Area => new AreaChart(),
				ChartType.Bar => new BarChart(),
				ChartType.Column => new ColumnChart(),
				ChartType.Line => new LineChart(),
				ChartType.Combo => new ComboChart(),
				_ => new ExcelChart(type),
			};
			var f = new ExcelFile();
			c.Worksheet = f.Worksheets.Add("Sheet1");
			return c;
		}
		public ChartType ChartType { get; }
		public ExcelWorksheet Worksheet { get; internal set; }
		public ChartMetadata Metadata { get; } = new ChartMetadata();
		public ChartSeriesCollection Series { get; }
		public List<object> CategoryLabels { get; } = new List<object>();
		public void SetCategoryLabels(System.Collections.IEnumerable labels) { CategoryLabels.Clear(); CategoryLabels.AddRange(labels.Cast<object>()); }
		public bool ShowDataInHiddenCells { get; set; }
		public EmptyValuesPlottedAs ShowEmptyCellsAs { get; set; }
		public ChartFillFormat Fill { get; set; }
		public ChartLineFormat Outline { get; set; }
		public ChartTextFormat TextFormat { get; set; }
		public ChartPlotArea PlotArea { get; } = new ChartPlotArea();
		public ChartLegend Legend { get; } = new ChartLegend();
		public ChartTitle Title { get; } = new ChartTitle();
	}

	public class AxesChart : ExcelChart
	{
		protected AxesChart(ChartType type) : base(type) { }
		public ChartGrouping Grouping { get; set; }
		public ChartAxes Axes { get; } = new ChartAxes();
	}
	public class AreaChart : AxesChart { public AreaChart() : base(ChartType.Area) { } }
	public class BarChart : AxesChart { public BarChart() : base(ChartType.Bar) { } }
	public class ColumnChart : AxesChart { public ColumnChart() : base(ChartType.Column) { } }
	public class LineChart : AxesChart { public LineChart() : base(ChartType.Line) { } }

	public class ComboChart : ExcelChart, IEnumerable<ExcelChart>
	{
		readonly List<ExcelChart> _charts = new List<ExcelChart>();
		public ComboChart() : base(ChartType.Combo) { }
		public ExcelChart this[int index] => _charts[index];
		public ExcelChart Add(ChartType type) { var c = Create(type); c.Worksheet = Worksheet; _charts.Add(c); return c; }
		public IEnumerator<ExcelChart> GetEnumerator() => _charts.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
