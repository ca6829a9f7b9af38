/*
 * Exposes one data point of the charting control as the model's DataPoint. Every property except
 * OriginalMarkerImage reads and writes the control point directly, so values set here reach the
 * control at once and the wrapper keeps no copies. Dash-style, marker and background enum
 * properties cross through the Chart.Convert overloads. Equality and hashing go by the wrapped
 * point, so separate wrappers over one point compare equal and hash alike.
 */
namespace TalmeVio.Excel.Model.Charting
{
    /// <summary>
    /// Wraps a charting-control data point; enum values pass through Chart.Convert in both directions.
    /// </summary>
    public class DataPoint : TalmeVio.Model.Charting.DataPoint
    {
        /// <summary>
        /// Internal so code in this assembly can reach the control point. Equals and GetHashCode
        /// both use this reference.
        /// </summary>
        internal readonly System.Windows.Forms.DataVisualization.Charting.DataPoint _point;

        internal DataPoint(System.Windows.Forms.DataVisualization.Charting.DataPoint point)
        {
            _point = point;
        }

        public override double XValue
        {
            get { return _point.XValue; }
            set { _point.XValue = value; }
        }
        /// <summary>
        /// The array object is passed in both directions; nothing here copies it.
        /// </summary>
        public override double[] YValues
        {
            get { return _point.YValues; }
            set { _point.YValues = value; }
        }
        public override bool IsEmpty
        {
            get { return _point.IsEmpty; }
            set { _point.IsEmpty = value; }
        }
        /// <summary>
        /// Colours, widths and strings from here down are passed to and from the control point
        /// unchanged.
        /// </summary>
        public override System.Drawing.Color Color
        {
            get { return _point.Color; }
            set { _point.Color = value; }
        }
        public override System.Drawing.Color BorderColor
        {
            get { return _point.BorderColor; }
            set { _point.BorderColor = value; }
        }
        public override int BorderWidth
        {
            get { return _point.BorderWidth; }
            set { _point.BorderWidth = value; }
        }
        public override System.Drawing.Color MarkerColor
        {
            get { return _point.MarkerColor; }
            set { _point.MarkerColor = value; }
        }
        public override System.Drawing.Color MarkerBorderColor
        {
            get { return _point.MarkerBorderColor; }
            set { _point.MarkerBorderColor = value; }
        }
        public override int MarkerBorderWidth
        {
            get { return _point.MarkerBorderWidth; }
            set { _point.MarkerBorderWidth = value; }
        }
        public override int MarkerSize
        {
            get { return _point.MarkerSize; }
            set { _point.MarkerSize = value; }
        }
        public override string MarkerImage
        {
            get { return _point.MarkerImage; }
            set { _point.MarkerImage = value; }
        }
        public override System.Drawing.Color MarkerImageTransparentColor
        {
            get { return _point.MarkerImageTransparentColor; }
            set { _point.MarkerImageTransparentColor = value; }
        }
        public override string AxisLabel
        {
            get { return _point.AxisLabel; }
            set { _point.AxisLabel = value; }
        }
        public override string ToolTip
        {
            get { return _point.ToolTip; }
            set { _point.ToolTip = value; }
        }
        public override string Label
        {
            get { return _point.Label; }
            set { _point.Label = value; }
        }
        public override System.Drawing.Font Font
        {
            get { return _point.Font; }
            set { _point.Font = value; }
        }
        public override System.Drawing.Color LabelForeColor
        {
            get { return _point.LabelForeColor; }
            set { _point.LabelForeColor = value; }
        }
        public override System.Drawing.Color LabelBackColor
        {
            get { return _point.LabelBackColor; }
            set { _point.LabelBackColor = value; }
        }
        public override System.Drawing.Color BackSecondaryColor
        {
            get { return _point.BackSecondaryColor; }
            set { _point.BackSecondaryColor = value; }
        }
        public override object Tag
        {
            get { return _point.Tag; }
            set { _point.Tag = value; }
        }
        /// <summary>
        /// Lossy in both directions through the dash-style switch. A DashDot point reads as Dashed
        /// and, if written back, becomes Dash, while a model Double becomes Solid.
        /// </summary>
        public override TalmeVio.Model.Borders.BorderStyles BorderDashStyle
        {
            get { return Chart.Convert(_point.BorderDashStyle); }
            set { _point.BorderDashStyle = Chart.Convert(value); }
        }
        /// <summary>
        /// Matched by member name. A control marker style whose name the model lacks reads as the
        /// model's member with value 0.
        /// </summary>
        public override TalmeVio.Model.Charting.MarkerStyle MarkerStyle
        {
            get { return Chart.Convert(_point.MarkerStyle); }
            set { _point.MarkerStyle = Chart.Convert(value); }
        }
        /// <summary>
        /// Both background enums use the same name-matching pairs as Chart and ChartArea.
        /// </summary>
        public override TalmeVio.Model.Charting.GradientStyle BackGradientStyle
        {
            get { return Chart.Convert(_point.BackGradientStyle); }
            set { _point.BackGradientStyle = Chart.Convert(value); }
        }
        public override TalmeVio.Model.Charting.ChartHatchStyle BackHatchStyle
        {
            get { return Chart.Convert(_point.BackHatchStyle); }
            set { _point.BackHatchStyle = Chart.Convert(value); }
        }
        /// <summary>
        /// Held only on the wrapper, like the series' one.
        /// </summary>
        public override string OriginalMarkerImage { get; set; }
        /// <summary>
        /// Indexes the point's custom properties by name.
        /// </summary>
        public override string this[string name]
        {
            // Reads and writes the control point's custom property of that name. What happens for
            // an unknown name is decided by the control.
            get { return _point[name]; }
            set { _point[name] = value; }
        }
        /// <summary>
        /// clearAll goes straight to the control's SetDefault, which decides what gets reset.
        /// </summary>
        public override void SetDefaultAppearance(bool clearAll)
        {
            _point.SetDefault(clearAll);
        }
        /// <summary>
        /// Routes to the typed overload. Any object that is not this DataPoint type arrives there
        /// as null.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as DataPoint);
        }
        /// <summary>
        /// A null o, or a DataPoint from another model, makes the as cast give null, which is then
        /// compared with _point.
        /// </summary>
        public override bool Equals(TalmeVio.Model.Charting.DataPoint o)
        {
            // Identity of the wrapped point decides equality.
            return (o as DataPoint)?._point == _point;
        }
        /// <summary>
        /// Hashes the wrapped point to match Equals, so wrappers over one point can stand in for
        /// each other as dictionary keys.
        /// </summary>
        public override int GetHashCode()
        {
            return _point.GetHashCode();
        }
    }
}
