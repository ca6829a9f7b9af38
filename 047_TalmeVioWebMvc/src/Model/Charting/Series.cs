/*
 * Adapts a web chart control series to the TalmeVio charting model. Properties forward to the
 * wrapped control series and enum values map through Chart.Convert in both directions. The series'
 * point list is wrapped once and kept, so point wrappers and their wrapper-only state persist
 * across reads of Points. NewSeries only builds a control series; wrapping it is a separate step
 * through the internal constructor. Equality follows the wrapped control series.
 */
using System.Drawing;
using MSC=System.Web.UI.DataVisualization.Charting;

namespace TalmeVio.Web.Mvc.Model.Charting
{
	/// <summary>
	/// Wraps a web charting-control series; the point collection wrapper is made once and reused.
	/// </summary>
	public class Series : TalmeVio.Model.Charting.Series
	{
		internal readonly MSC.Series _series;
		/// <summary>
		/// Created on first read of Points and kept afterwards; its per-point wrapper cache lives
		/// as long as this series wrapper.
		/// </summary>
		DataPointCollection _points;

		/// <summary>
		/// A new control series; marker borders start at zero width.
		/// </summary>
		internal static MSC.Series NewSeries(string name)
		{
			// MarkerBorderWidth is set to 0 at creation, so markers on a series made here draw
			// without a border until a width is set.
			return new MSC.Series(name) { MarkerBorderWidth = 0 };
		}

		internal Series(MSC.Series series)
		{
			_series = series;
		}

		public override string Name { get { return _series.Name; } set { _series.Name = value; } }
		/// <summary>
		/// The ?? assignment builds the collection wrapper only once. Later reads return the same
		/// instance, so points read through it keep the same wrappers.
		/// </summary>
		public override TalmeVio.Model.Charting.DataPointCollection Points => _points ?? (_points = new DataPointCollection(_series.Points));
		public override int YValuesPerPoint { get { return _series.YValuesPerPoint; } set { _series.YValuesPerPoint = value; } }
		public override TalmeVio.Model.Charting.ChartValueType XValueType { get { return Chart.Convert(_series.XValueType); } set { _series.XValueType = Chart.Convert(value); } }
		public override TalmeVio.Model.Charting.ChartValueType YValueType { get { return Chart.Convert(_series.YValueType); } set { _series.YValueType = Chart.Convert(value); } }
		public override TalmeVio.Model.Charting.AxisType XAxisType { get { return Chart.Convert(_series.XAxisType); } set { _series.XAxisType = Chart.Convert(value); } }
		public override TalmeVio.Model.Charting.AxisType YAxisType { get { return Chart.Convert(_series.YAxisType); } set { _series.YAxisType = Chart.Convert(value); } }
		public override TalmeVio.Model.Charting.SeriesChartType ChartType { get { return Chart.Convert(_series.ChartType); } set { _series.ChartType = Chart.Convert(value); } }
		/// <summary>
		/// Legend and ChartArea hold names as strings, not wrapper objects, and the value is passed
		/// to the control as given.
		/// </summary>
		public override string Legend { get { return _series.Legend; } set { _series.Legend = value; } }
		public override string ChartArea { get { return _series.ChartArea; } set { _series.ChartArea = value; } }
		public override Color Color { get { return _series.Color; } set { _series.Color = value; } }
		public override Color BorderColor { get { return _series.BorderColor; } set { _series.BorderColor = value; } }
		public override TalmeVio.Model.Borders.BorderStyles BorderDashStyle { get { return Chart.Convert(_series.BorderDashStyle); } set { _series.BorderDashStyle = Chart.Convert(value); } }
		public override int BorderWidth { get { return _series.BorderWidth; } set { _series.BorderWidth = value; } }
		public override Color MarkerColor { get { return _series.MarkerColor; } set { _series.MarkerColor = value; } }
		public override Color MarkerBorderColor { get { return _series.MarkerBorderColor; } set { _series.MarkerBorderColor = value; } }
		public override int MarkerBorderWidth { get { return _series.MarkerBorderWidth; } set { _series.MarkerBorderWidth = value; } }
		public override TalmeVio.Model.Charting.MarkerStyle MarkerStyle { get { return Chart.Convert(_series.MarkerStyle); } set { _series.MarkerStyle = Chart.Convert(value); } }
		public override int MarkerSize { get { return _series.MarkerSize; } set { _series.MarkerSize = value; } }
		public override string MarkerImage { get { return _series.MarkerImage; } set { _series.MarkerImage = value; } }

		/// <summary>
		/// Held on the wrapper only; the control has no such setting.
		/// </summary>
		public override string OriginalMarkerImage { get; set; }

		public override Color MarkerImageTransparentColor { get { return _series.MarkerImageTransparentColor; } set { _series.MarkerImageTransparentColor = value; } }
		public override object Tag { get { return _series.Tag; } set { _series.Tag = value; } }
		public override string AxisLabel { get { return _series.AxisLabel; } set { _series.AxisLabel = value; } }
		public override string ToolTip { get { return _series.ToolTip; } set { _series.ToolTip = value; } }
		public override string Label { get { return _series.Label; } set { _series.Label = value; } }
		public override Font Font { get { return _series.Font; } set { _series.Font = value; } }
		public override Color LabelForeColor { get { return _series.LabelForeColor; } set { _series.LabelForeColor = value; } }
		public override Color LabelBackColor { get { return _series.LabelBackColor; } set { _series.LabelBackColor = value; } }
		public override Color BackSecondaryColor { get { return _series.BackSecondaryColor; } set { _series.BackSecondaryColor = value; } }
		public override TalmeVio.Model.Charting.GradientStyle BackGradientStyle { get { return Chart.Convert(_series.BackGradientStyle); } set { _series.BackGradientStyle = Chart.Convert(value); } }
		public override TalmeVio.Model.Charting.ChartHatchStyle BackHatchStyle { get { return Chart.Convert(_series.BackHatchStyle); } set { _series.BackHatchStyle = Chart.Convert(value); } }

		/// <summary>
		/// The series' custom properties by name.
		/// </summary>
		public override string this[string Name] { get { return _series[Name]; } set { _series[Name] = value; } }

		public override void SetDefault(bool clearAll) => _series.SetDefault(clearAll);
		/// <summary>
		/// Calls the virtual SetDefault rather than the control, so an override of SetDefault also
		/// changes this method.
		/// </summary>
		public override void SetDefaultAppearance(bool clearAll) => SetDefault(clearAll);
		/// <summary>
		/// These forward by name to the control series' custom properties, the same values the
		/// string indexer reads and writes.
		/// </summary>
		public override void DeleteCustomProperty(string name) => _series.DeleteCustomProperty(name);
		public override string GetCustomProperty(string name) => _series.GetCustomProperty(name);
		public override bool IsCustomPropertySet(string name) => _series.IsCustomPropertySet(name);
		public override void SetCustomProperty(string name, string propertyValue) => _series.SetCustomProperty(name, propertyValue);

		/// <summary>
		/// Two wrappers of one control series are equal. A model series of any other implementation
		/// never is.
		/// </summary>
		public override bool Equals(TalmeVio.Model.Charting.Series o) => o is Series s && s._series == _series;
		public override bool Equals(object obj) => obj is Series s && s._series == _series;
		public override int GetHashCode() => _series.GetHashCode();
	}
}
