/*
 * Wraps a charting library series behind the model's Series API. Most properties read and write
 * the library series directly, converting enum and style values through Chart.Convert overloads,
 * while OriginalMarkerImage lives only on this wrapper. The point collection wrapper is built on
 * first access and kept, so its point cache persists across reads. Static NewSeries factories
 * create library series with shared defaults applied, and equality and hashing follow the wrapped
 * series.
 */
using System;
using System.Text;
using System.Windows.Forms.DataVisualization.Charting;

namespace TalmeVio.Excel.Model.Charting
{
    public class Series : TalmeVio.Model.Charting.Series
    {
        /// <summary>
        /// Library series that holds all state except OriginalMarkerImage and the cached point
        /// collection wrapper.
        /// </summary>
        internal readonly System.Windows.Forms.DataVisualization.Charting.Series _series;
        /// <summary>
        /// Created by the Points getter on first read; null until then.
        /// </summary>
        DataPointCollection _points; 
        /// <summary>
        /// Each NewSeries overload builds a library series with the matching constructor and then
        /// applies SetDefaults, so every series made this way starts from the same marker border
        /// width.
        /// </summary>
        internal static System.Windows.Forms.DataVisualization.Charting.Series NewSeries()
        {
            var s = new System.Windows.Forms.DataVisualization.Charting.Series();
            SetDefaults(s);
            return s;
        }
        internal static System.Windows.Forms.DataVisualization.Charting.Series NewSeries(string name)
        {
            var s = new System.Windows.Forms.DataVisualization.Charting.Series(name);
            SetDefaults(s);
            return s;
        }
        internal static System.Windows.Forms.DataVisualization.Charting.Series NewSeries(string name, int yValues)
        {
            var s = new System.Windows.Forms.DataVisualization.Charting.Series(name, yValues);
            SetDefaults(s);
            return s;
        }
        /// <summary>
        /// Sets the marker border width to 0 on a newly built library series.
        /// </summary>
        static void SetDefaults(System.Windows.Forms.DataVisualization.Charting.Series s)
        {
            s.MarkerBorderWidth = 0;
        }
        internal Series(System.Windows.Forms.DataVisualization.Charting.Series series)
        {
            _series = series;
        }
        #region Properties
        public override string Name
        {
            get { return _series.Name; }
            set { _series.Name = value; }
        }
        public override TalmeVio.Model.Charting.DataPointCollection Points
        {
            // Built once from the library Points collection and reused, so point wrappers cached
            // inside it survive between reads of Points.
            get { if(_points == null) _points = new DataPointCollection(_series.Points); return _points; }
        }
        public override int YValuesPerPoint
        {
            get { return _series.YValuesPerPoint; }
            set { _series.YValuesPerPoint = value; }
        }
        public override TalmeVio.Model.Charting.ChartValueType XValueType
        {
            // Converted between the model's ChartValueType and the library value type on each get
            // and set.
            get { return Chart.Convert(_series.XValueType); }
            set { _series.XValueType = Chart.Convert(value); }
        }
        public override TalmeVio.Model.Charting.ChartValueType YValueType
        {
            get { return Chart.Convert(_series.YValueType); }
            set { _series.YValueType = Chart.Convert(value); }
        }
        public override TalmeVio.Model.Charting.AxisType XAxisType
        {
            // Axis types are converted both ways through Chart.Convert.
            get { return Chart.Convert(_series.XAxisType); }
            set { _series.XAxisType = Chart.Convert(value); }
        }
        public override TalmeVio.Model.Charting.AxisType YAxisType
        {
            get { return Chart.Convert(_series.YAxisType); }
            set { _series.YAxisType = Chart.Convert(value); }
        }
        public override TalmeVio.Model.Charting.SeriesChartType ChartType
        {
            get { return Chart.Convert(_series.ChartType); }
            // Chart type is converted both ways; nothing is cached, so reads always reflect the
            // library series.
            set { _series.ChartType = Chart.Convert(value); }
        }
        public override string Legend
        {
            // Legend and ChartArea are stored as name strings on the library series.
            get { return _series.Legend; }
            set { _series.Legend = value; }
        }
        public override string ChartArea
        {
            get { return _series.ChartArea; }
            set { _series.ChartArea = value; }
        }
        public override System.Drawing.Color Color
        {
            get { return _series.Color; }
            set { _series.Color = value; }
        }
        public override System.Drawing.Color BorderColor
        {
            get { return _series.BorderColor; }
            set { _series.BorderColor = value; }
        }
        public override TalmeVio.Model.Borders.BorderStyles BorderDashStyle
        {
            get { return Chart.Convert(_series.BorderDashStyle); }
            set { _series.BorderDashStyle = Chart.Convert(value); }
        }
        public override int BorderWidth
        {
            get { return _series.BorderWidth; }
            set { _series.BorderWidth = value; }
        }
        public override System.Drawing.Color MarkerColor
        {
            get { return _series.MarkerColor; }
            set { _series.MarkerColor = value; }
        }
        public override System.Drawing.Color MarkerBorderColor
        {
            get { return _series.MarkerBorderColor; }
            set { _series.MarkerBorderColor = value; }
        }
        public override int MarkerBorderWidth
        {
            // Reads 0 for series made by NewSeries, because SetDefaults sets it.
            get { return _series.MarkerBorderWidth; }
            set { _series.MarkerBorderWidth = value; }
        }
        public override TalmeVio.Model.Charting.MarkerStyle MarkerStyle
        {
            get { return Chart.Convert(_series.MarkerStyle); }
            set { _series.MarkerStyle = Chart.Convert(value); }
        }
        public override int MarkerSize
        {
            get { return _series.MarkerSize; }
            set { _series.MarkerSize = value; }
        }
        public override string MarkerImage
        {
            // The marker image string is passed to the library unchanged.
            get { return _series.MarkerImage; }
            set { _series.MarkerImage = value; }
        }

        /// <summary>
        /// Stored only on this wrapper and never passed to the library series, so another wrapper
        /// around the same series starts with null.
        /// </summary>
        public override string OriginalMarkerImage { get; set; }
        public override System.Drawing.Color MarkerImageTransparentColor
        {
            get { return _series.MarkerImageTransparentColor; }
            set { _series.MarkerImageTransparentColor = value; }
        }
        public override string AxisLabel
        {
            get { return _series.AxisLabel; }
            set { _series.AxisLabel = value; }
        }
        public override string ToolTip
        {
            get { return _series.ToolTip; }
            set { _series.ToolTip = value; }
        }
        public override string Label
        {
            get { return _series.Label; }
            set { _series.Label = value; }
        }
        public override System.Drawing.Color LabelForeColor
        {
            get { return _series.LabelForeColor; }
            set { _series.LabelForeColor = value; }
        }
        public override System.Drawing.Color LabelBackColor
        {
            get { return _series.LabelBackColor; }
            set { _series.LabelBackColor = value; }
        }
        public override System.Drawing.Font Font
        {
            get { return _series.Font; }
            set { _series.Font = value; }
        }
        public override System.Drawing.Color BackSecondaryColor
        {
            get { return _series.BackSecondaryColor; }
            set { _series.BackSecondaryColor = value; }
        }
        public override TalmeVio.Model.Charting.GradientStyle BackGradientStyle
        {
            // Gradient and hatch styles are converted through Chart.Convert on each access.
            get { return Chart.Convert(_series.BackGradientStyle); }
            set { _series.BackGradientStyle = Chart.Convert(value); }
        }
        public override TalmeVio.Model.Charting.ChartHatchStyle BackHatchStyle
        {
            get { return Chart.Convert(_series.BackHatchStyle); }
            set { _series.BackHatchStyle = Chart.Convert(value); }
        }
        public override object Tag
        {
            get { return _series.Tag; }
            set { _series.Tag = value; }
        }
        /// <summary>
        /// Reads and writes a named custom property string through the library series indexer.
        /// </summary>
        public override string this[string Name]
        {
            get
            {
                return _series[Name];
            }
            set
            {
                _series[Name] = value;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Passes clearAll straight to the library SetDefault.
        /// </summary>
        public override void SetDefault(bool clearAll)
        {
            _series.SetDefault(clearAll);
        }

        public override void SetDefaultAppearance(bool clearAll)
        {
            // Has no logic of its own; it runs SetDefault with the same flag.
            this.SetDefault(clearAll);
        }

        public override void DeleteCustomProperty(string name)
        {
            // The custom property methods forward by name to the library series.
            _series.DeleteCustomProperty(name);
        }

        public override string GetCustomProperty(string name)
        {
            return _series.GetCustomProperty(name);
        }

        public override bool IsCustomPropertySet(string name)
        {
            return _series.IsCustomPropertySet(name);
        }

        public override void SetCustomProperty(string name, string propertyValue)
        {
            _series.SetCustomProperty(name, propertyValue);
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var p = obj as Series;
            if ((object)p == null)
                return false;
            // Two wrappers are equal when they wrap the same library series.
            return (this._series) == (p._series);
        }

        public override bool Equals(TalmeVio.Model.Charting.Series o)
        {
            if ((object)o == null) return false;
            // The argument is cast to this class, so a Series of another implementation throws
            // InvalidCastException.
            return (this._series) == (((Series)o)._series);
        }


        public override int GetHashCode()
        {
            return this._series.GetHashCode();
        }

        public static bool operator ==(Series a, Series b)
        {
            // The same instance, including both null, gives true; exactly one null gives false.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a._series == b._series;
        }

        public static bool operator !=(Series a, Series b)
        {
            return !(a == b);
        }
        #endregion
    }
}
