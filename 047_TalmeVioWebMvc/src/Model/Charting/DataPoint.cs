/*
 * Adapts the web chart control's data points and point lists to the TalmeVio charting model. Every
 * property getter and setter reads or writes the wrapped control object directly, so the wrapper
 * keeps no copy of the chart's values. Enum-typed properties pass through Chart.Convert overloads
 * in both directions. DataPointCollection hands out point wrappers through its int indexer and
 * keeps one per control point, so state held only on a wrapper, such as OriginalMarkerImage, lasts
 * between lookups. Both wrappers decide equality by the wrapped control object, not by the wrapper
 * instance.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using MSC=System.Web.UI.DataVisualization.Charting;

namespace TalmeVio.Web.Mvc.Model.Charting
{
	/// <summary>
	/// Wraps a web charting-control data point.
	/// </summary>
	public class DataPoint : TalmeVio.Model.Charting.DataPoint
	{
		/// <summary>
		/// The control point that every member reads and writes; it is set once in the constructor,
		/// so a wrapper never switches points.
		/// </summary>
		internal readonly MSC.DataPoint _point;

		/// <summary>
		/// Internal: wrappers come from DataPointCollection's indexer, which reuses one per control
		/// point.
		/// </summary>
		internal DataPoint(MSC.DataPoint point)
		{
			_point = point;
		}

		public override double XValue { get { return _point.XValue; } set { _point.XValue = value; } }
		public override double[] YValues { get { return _point.YValues; } set { _point.YValues = value; } }
		public override bool IsEmpty { get { return _point.IsEmpty; } set { _point.IsEmpty = value; } }
		public override Color Color { get { return _point.Color; } set { _point.Color = value; } }
		public override Color BorderColor { get { return _point.BorderColor; } set { _point.BorderColor = value; } }
		/// <summary>
		/// The getter maps the control's dash style to the model's BorderStyles and the setter maps
		/// it back, using the Chart.Convert overload that matches the argument type.
		/// </summary>
		public override TalmeVio.Model.Borders.BorderStyles BorderDashStyle { get { return Chart.Convert(_point.BorderDashStyle); } set { _point.BorderDashStyle = Chart.Convert(value); } }
		public override int BorderWidth { get { return _point.BorderWidth; } set { _point.BorderWidth = value; } }
		public override Color MarkerColor { get { return _point.MarkerColor; } set { _point.MarkerColor = value; } }
		public override Color MarkerBorderColor { get { return _point.MarkerBorderColor; } set { _point.MarkerBorderColor = value; } }
		public override int MarkerBorderWidth { get { return _point.MarkerBorderWidth; } set { _point.MarkerBorderWidth = value; } }
		public override TalmeVio.Model.Charting.MarkerStyle MarkerStyle { get { return Chart.Convert(_point.MarkerStyle); } set { _point.MarkerStyle = Chart.Convert(value); } }
		public override int MarkerSize { get { return _point.MarkerSize; } set { _point.MarkerSize = value; } }
		public override string MarkerImage { get { return _point.MarkerImage; } set { _point.MarkerImage = value; } }

		/// <summary>
		/// Held on the wrapper only; the control has no such setting.
		/// </summary>
		public override string OriginalMarkerImage { get; set; }

		public override Color MarkerImageTransparentColor { get { return _point.MarkerImageTransparentColor; } set { _point.MarkerImageTransparentColor = value; } }
		public override string AxisLabel { get { return _point.AxisLabel; } set { _point.AxisLabel = value; } }
		public override string ToolTip { get { return _point.ToolTip; } set { _point.ToolTip = value; } }
		public override string Label { get { return _point.Label; } set { _point.Label = value; } }
		public override Font Font { get { return _point.Font; } set { _point.Font = value; } }
		public override Color LabelForeColor { get { return _point.LabelForeColor; } set { _point.LabelForeColor = value; } }
		public override Color LabelBackColor { get { return _point.LabelBackColor; } set { _point.LabelBackColor = value; } }
		public override Color BackSecondaryColor { get { return _point.BackSecondaryColor; } set { _point.BackSecondaryColor = value; } }
		public override TalmeVio.Model.Charting.GradientStyle BackGradientStyle { get { return Chart.Convert(_point.BackGradientStyle); } set { _point.BackGradientStyle = Chart.Convert(value); } }
		public override TalmeVio.Model.Charting.ChartHatchStyle BackHatchStyle { get { return Chart.Convert(_point.BackHatchStyle); } set { _point.BackHatchStyle = Chart.Convert(value); } }
		public override object Tag { get { return _point.Tag; } set { _point.Tag = value; } }

		/// <summary>
		/// The point's custom properties by name.
		/// </summary>
		public override string this[string name] { get { return _point[name]; } set { _point[name] = value; } }

		/// <summary>
		/// Resets the control point's appearance through the control's SetDefault, which has a
		/// different name in the model.
		/// </summary>
		public override void SetDefaultAppearance(bool clearAll) => _point.SetDefault(clearAll);

		/// <summary>
		/// Two separate wrappers of the same control point are equal. A model point from another
		/// implementation never is, because the type test fails.
		/// </summary>
		public override bool Equals(TalmeVio.Model.Charting.DataPoint o) => o is DataPoint p && p._point == _point;
		public override bool Equals(object obj) => obj is DataPoint p && p._point == _point;
		/// <summary>
		/// Hashes the wrapped point so that hashing agrees with Equals.
		/// </summary>
		public override int GetHashCode() => _point.GetHashCode();
	}

	/// <summary>
	/// Wraps a web series' points; each point's wrapper is made on first access and kept.
	/// </summary>
	public class DataPointCollection : TalmeVio.Model.Charting.DataPointCollection
	{
		internal readonly MSC.DataPointCollection _points;
		/// <summary>
		/// One wrapper per control point, keyed by the control object. Entries are only ever added,
		/// so a point's wrapper stays the same for the life of this collection wrapper.
		/// </summary>
		readonly Dictionary<MSC.DataPoint, DataPoint> _wrappers = new Dictionary<MSC.DataPoint, DataPoint>();

		internal DataPointCollection(MSC.DataPointCollection points)
		{
			_points = points;
		}

		/// <summary>
		/// The add methods return the index the control gives the new point; no wrapper is made
		/// until that index is read.
		/// </summary>
		public override int AddXY(double xValue, double yValue) => _points.AddXY(xValue, yValue);
		public override int AddXY(object xValue, params object[] yValue) => _points.AddXY(xValue, yValue);
		public override int AddY(double yValue) => _points.AddY(yValue);
		public override int AddY(params object[] yValue) => _points.AddY(yValue);
		/// <summary>
		/// Binding fills the control's points directly; their wrappers appear lazily through the
		/// indexer.
		/// </summary>
		public override void DataBind(IEnumerable dataSource, string xField, string yFields, string otherFields) => _points.DataBind(dataSource, xField, yFields, otherFields);
		public override void DataBindXY(IEnumerable xValue, params IEnumerable[] yValues) => _points.DataBindXY(xValue, yValues);
		public override void DataBindXY(IEnumerable xValue, string xField, IEnumerable yValue, string yFields) => _points.DataBindXY(xValue, xField, yValue, yFields);
		public override void DataBindY(params IEnumerable[] yValue) => _points.DataBindY(yValue);
		public override void DataBindY(IEnumerable yValue, string yFields) => _points.DataBindY(yValue, yFields);
		public override int Count => _points.Count;

		public override TalmeVio.Model.Charting.DataPoint this[int index]
		{
			get
			{
				MSC.DataPoint point = _points[index];
				// For example, reading index 0 twice returns the same wrapper the second time, so
				// an OriginalMarkerImage set through it is still there. An out-of-range index
				// fails in the control's indexer before the cache is touched.
				if (!_wrappers.TryGetValue(point, out DataPoint wrapper))
					_wrappers.Add(point, wrapper = new DataPoint(point));
				return wrapper;
			}
		}

		/// <summary>
		/// Equal only when both wrap the same control point list.
		/// </summary>
		public override bool Equals(TalmeVio.Model.Charting.DataPointCollection o) => o is DataPointCollection c && c._points == _points;
		public override bool Equals(object obj) => obj is DataPointCollection c && c._points == _points;
		public override int GetHashCode() => _points.GetHashCode();
	}
}
