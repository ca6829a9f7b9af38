using System;
using System.Drawing;

namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// An abstract chart data point. Concrete back-ends hold the values and appearance; the fill,
    /// lightness and cluster values are kept here.
    /// </summary>
    public abstract class DataPoint : IDataPointCustomProperties, IEquatable<DataPoint>, Statistics.IClusterable
    {
        public abstract double XValue { get; set; }
        public abstract double[] YValues { get; set; }
        public abstract bool IsEmpty { get; set; }

        public abstract Color Color { get; set; }
        public abstract Color BorderColor { get; set; }
        public abstract Borders.BorderStyles BorderDashStyle { get; set; }
        public abstract int BorderWidth { get; set; }
        public abstract Color MarkerColor { get; set; }
        public abstract Color MarkerBorderColor { get; set; }
        public abstract int MarkerBorderWidth { get; set; }
        public abstract MarkerStyle MarkerStyle { get; set; }
        public abstract int MarkerSize { get; set; }
        public abstract string MarkerImage { get; set; }
        public abstract string OriginalMarkerImage { get; set; }
        public abstract Color MarkerImageTransparentColor { get; set; }
        public abstract string AxisLabel { get; set; }
        public abstract string ToolTip { get; set; }
        public abstract string Label { get; set; }
        public abstract Font Font { get; set; }
        public abstract Color LabelForeColor { get; set; }
        public abstract Color LabelBackColor { get; set; }
        public abstract Color BackSecondaryColor { get; set; }
        public abstract GradientStyle BackGradientStyle { get; set; }
        public abstract ChartHatchStyle BackHatchStyle { get; set; }
        public abstract object Tag { get; set; }
        public abstract string this[string name] { get; set; }

        public FillPatterns FillPattern { get; set; }
        public Color FillColor { get; set; }
        public double LightnessAdjustment { get; set; }

        /// <summary>
        /// What the point stands for in a business chart (total, forecast, delta...); flags combine.
        /// </summary>
        public BusinessChart.PointTypes Type { get; set; }

        /// <summary>
        /// The point's coordinates (x, y and/or z in use) when the chart clusters its points.
        /// </summary>
        public double[] ClusterValues { get; set; }

        double[] Statistics.IClusterable.Values => ClusterValues;

        /// <summary>
        /// The cluster the point was put in by clustering its ClusterValues.
        /// </summary>
        public int Cluster { get; set; }

        /// <summary>
        /// The series' appearance as it was when the series stored its defaults; a point differing
        /// from it has been given its own appearance.
        /// </summary>
        protected DataPointDefaults _defaults;

        public void StoreDefaults(DataPointDefaults defaults)
        {
            _defaults = defaults;
        }

        /// <summary>
        /// Gives the point the series' appearance again (clearAll: every setting, not only the look).
        /// </summary>
        public abstract void SetDefaultAppearance(bool clearAll);

        public abstract bool Equals(DataPoint o);
    }
}
