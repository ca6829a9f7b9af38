/*
 * Adapts the web chart control's legends, legend list, axis label style and axis grid lines to the
 * TalmeVio charting model. Each wrapper forwards its properties to the single control object given
 * to its internal constructor, and interval types and dash styles are mapped through Chart.Convert
 * in both directions. Unlike point wrappers, legend wrappers are not cached: LegendCollection
 * builds a fresh Legend on each Add(string) and on each index read. Equality and hashing come from
 * the wrapped control object, so separate wrappers of one legend compare equal.
 */
using System.Drawing;
using MSC=System.Web.UI.DataVisualization.Charting;

namespace TalmeVio.Web.Mvc.Model.Charting
{
	/// <summary>
	/// Wraps a web chart legend.
	/// </summary>
	public class Legend : TalmeVio.Model.Charting.Legend
	{
		/// <summary>
		/// The control legend that Enabled reads and writes; Tag stays on the wrapper and never
		/// reaches it.
		/// </summary>
		internal readonly MSC.Legend _legend;

		internal Legend(MSC.Legend legend)
		{
			_legend = legend;
		}

		public override bool Enabled { get { return _legend.Enabled; } set { _legend.Enabled = value; } }

		/// <summary>
		/// Held on the wrapper only; the control's legend has no tag.
		/// </summary>
		public override object Tag { get; set; }

		/// <summary>
		/// Equality ignores Tag, so two wrappers of one legend are equal even when their Tags
		/// differ.
		/// </summary>
		public override bool Equals(TalmeVio.Model.Charting.Legend o) => o is Legend l && l._legend == _legend;
		public override bool Equals(object obj) => obj is Legend l && l._legend == _legend;
		public override int GetHashCode() => _legend.GetHashCode();
	}

	/// <summary>
	/// The legends of a web chart.
	/// </summary>
	public class LegendCollection : TalmeVio.Model.Charting.LegendCollection
	{
		internal readonly MSC.LegendCollection _legends;

		internal LegendCollection(MSC.LegendCollection legends)
		{
			_legends = legends;
		}

		/// <summary>
		/// Creates a control legend with this name, adds it to the control's list and wraps it. The
		/// returned wrapper is the only one that will hold any Tag set on it.
		/// </summary>
		public override TalmeVio.Model.Charting.Legend Add(string Name) => new Legend(_legends.Add(Name));
		/// <summary>
		/// Only this assembly's Legend can be added. Any other model legend makes the cast throw
		/// InvalidCastException, and a null argument throws NullReferenceException when its field
		/// is read.
		/// </summary>
		public override void Add(TalmeVio.Model.Charting.Legend legend) => _legends.Add(((Legend)legend)._legend);
		public override int Count => _legends.Count;
		/// <summary>
		/// Builds a new wrapper on every read, so a Tag set through this[0] is not seen by the next
		/// this[0]. Compare the results with Equals, not by reference.
		/// </summary>
		public override TalmeVio.Model.Charting.Legend this[int index] => new Legend(_legends[index]);
		/// <summary>
		/// Empties the control's list only; wrappers already handed out still point to their
		/// removed legends.
		/// </summary>
		public override void Clear() => _legends.Clear();

		public override bool Equals(TalmeVio.Model.Charting.LegendCollection o) => o is LegendCollection c && c._legends == _legends;
		public override bool Equals(object obj) => obj is LegendCollection c && c._legends == _legends;
		public override int GetHashCode() => _legends.GetHashCode();
	}

	/// <summary>
	/// Wraps the label style of a web chart axis.
	/// </summary>
	public class LabelStyle : TalmeVio.Model.Charting.LabelStyle
	{
		/// <summary>
		/// The control label style; both interval types go through Chart.Convert on each get and
		/// set.
		/// </summary>
		internal readonly MSC.LabelStyle _style;

		internal LabelStyle(MSC.LabelStyle style)
		{
			_style = style;
		}

		public override bool Enabled { get { return _style.Enabled; } set { _style.Enabled = value; } }
		public override double Interval { get { return _style.Interval; } set { _style.Interval = value; } }
		public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalType { get { return Chart.Convert(_style.IntervalType); } set { _style.IntervalType = Chart.Convert(value); } }
		public override double IntervalOffset { get { return _style.IntervalOffset; } set { _style.IntervalOffset = value; } }
		public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalOffsetType { get { return Chart.Convert(_style.IntervalOffsetType); } set { _style.IntervalOffsetType = Chart.Convert(value); } }
		public override int Angle { get { return _style.Angle; } set { _style.Angle = value; } }
		public override bool TruncatedLabels { get { return _style.TruncatedLabels; } set { _style.TruncatedLabels = value; } }
		public override bool IsEndLabelVisible { get { return _style.IsEndLabelVisible; } set { _style.IsEndLabelVisible = value; } }
		public override bool IsStaggered { get { return _style.IsStaggered; } set { _style.IsStaggered = value; } }
		public override string Format { get { return _style.Format; } set { _style.Format = value; } }
		public override Font Font { get { return _style.Font; } set { _style.Font = value; } }
		public override Color ForeColor { get { return _style.ForeColor; } set { _style.ForeColor = value; } }

		public override bool Equals(TalmeVio.Model.Charting.LabelStyle o) => o is LabelStyle l && l._style == _style;
		public override bool Equals(object obj) => obj is LabelStyle l && l._style == _style;
		public override int GetHashCode() => _style.GetHashCode();
	}

	/// <summary>
	/// Wraps a grid line of a web chart axis.
	/// </summary>
	public class GridLine : TalmeVio.Model.Charting.GridLine
	{
		/// <summary>
		/// The control grid behind this wrapper. The control names it Grid, while the model names
		/// it GridLine.
		/// </summary>
		internal readonly MSC.Grid _grid;

		internal GridLine(MSC.Grid grid)
		{
			_grid = grid;
		}

		public override bool Enabled { get { return _grid.Enabled; } set { _grid.Enabled = value; } }
		public override double Interval { get { return _grid.Interval; } set { _grid.Interval = value; } }
		public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalType { get { return Chart.Convert(_grid.IntervalType); } set { _grid.IntervalType = Chart.Convert(value); } }
		public override double IntervalOffset { get { return _grid.IntervalOffset; } set { _grid.IntervalOffset = value; } }
		public override TalmeVio.Model.Charting.DateTimeIntervalType IntervalOffsetType { get { return Chart.Convert(_grid.IntervalOffsetType); } set { _grid.IntervalOffsetType = Chart.Convert(value); } }
		public override Color LineColor { get { return _grid.LineColor; } set { _grid.LineColor = value; } }
		/// <summary>
		/// LineDashStyle shares the model's BorderStyles enum with point and series borders, mapped
		/// both ways by Chart.Convert.
		/// </summary>
		public override TalmeVio.Model.Borders.BorderStyles LineDashStyle { get { return Chart.Convert(_grid.LineDashStyle); } set { _grid.LineDashStyle = Chart.Convert(value); } }
		public override int LineWidth { get { return _grid.LineWidth; } set { _grid.LineWidth = value; } }

		public override bool Equals(TalmeVio.Model.Charting.GridLine o) => o is GridLine g && g._grid == _grid;
		public override bool Equals(object obj) => obj is GridLine g && g._grid == _grid;
		public override int GetHashCode() => _grid.GetHashCode();
	}
}
