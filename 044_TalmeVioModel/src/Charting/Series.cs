/*
 * DataPointDefaults copies eight appearance values from any IDataPointCustomProperties: four
 * colours, marker style and size, and gradient and hatch style. It can compare the snapshot with
 * another snapshot or with live properties, and it can write the values back. Series is an
 * abstract chart series whose data and most appearance members are supplied by derived classes.
 * StoreDefaults takes one snapshot of the series itself and passes that same snapshot to every
 * data point's StoreDefaults.
 */
using System;
using System.Drawing;

namespace TalmeVio.Model.Charting
{
    // Used for resetting the datapoints
    public class DataPointDefaults : IEquatable<DataPointDefaults>, IEquatable<IDataPointCustomProperties>
    {
        internal Color Color;
        internal Color BorderColor;
        internal Color MarkerColor;
        internal Color MarkerBorderColor;
        internal MarkerStyle MarkerStyle;
        internal int MarkerSize;
        internal GradientStyle BackGradientStyle;
        internal ChartHatchStyle BackHatchStyle;

        /// <summary>
        /// Reads the eight values once at construction. Color and int are value types, so later
        /// changes to src do not alter these copies.
        /// </summary>
        internal DataPointDefaults(IDataPointCustomProperties src)
        {
            Color = src.Color;
            BorderColor = src.BorderColor;
            MarkerColor = src.MarkerColor;
            MarkerBorderColor = src.MarkerBorderColor;
            MarkerStyle = src.MarkerStyle;
            MarkerSize = src.MarkerSize;
            BackGradientStyle = src.BackGradientStyle;
            BackHatchStyle = src.BackHatchStyle;
        }

        #region IEquatable<DataPointDefaults> Members

        /// <summary>
        /// Compares the eight values one by one. other must not be null, because its members are
        /// read directly.
        /// </summary>
        public bool Equals(DataPointDefaults other)
        {
            return
                Color == other.Color
                && BorderColor == other.BorderColor
                && MarkerColor == other.MarkerColor
                && MarkerBorderColor == other.MarkerBorderColor
                && MarkerStyle == other.MarkerStyle
                && MarkerSize == other.MarkerSize
                && BackGradientStyle == other.BackGradientStyle
                && BackHatchStyle == other.BackHatchStyle;
        }

        /// <summary>
        /// Compares the snapshot with live properties to tell whether they still match. Values
        /// outside the eight, such as BorderWidth or MarkerBorderWidth, play no part.
        /// </summary>
        public bool Equals(IDataPointCustomProperties other) {
            return
                Color == other.Color
                && BorderColor == other.BorderColor
                && MarkerColor == other.MarkerColor
                && MarkerBorderColor == other.MarkerBorderColor
                && MarkerStyle == other.MarkerStyle
                && MarkerSize == other.MarkerSize
                && BackGradientStyle == other.BackGradientStyle
                && BackHatchStyle == other.BackHatchStyle;
        }


        #endregion

        /// <summary>
        /// Does the reverse of the constructor: it assigns the eight stored values onto the target
        /// and leaves every other property of the target unchanged.
        /// </summary>
        public void Reset(IDataPointCustomProperties other)
        {
            other.Color = Color;
            other.BorderColor = BorderColor;
            other.MarkerColor = MarkerColor;
            other.MarkerBorderColor = MarkerBorderColor;
            other.MarkerStyle = MarkerStyle;
            other.MarkerSize = MarkerSize;
            other.BackGradientStyle = BackGradientStyle;
            other.BackHatchStyle = BackHatchStyle;
        }
    }

    public abstract class Series : IEquatable<Series>, IDataPointCustomProperties
    {
        #region Properties and Fields

        public abstract string Name { get; set; }

        public abstract DataPointCollection Points { get; }

        public abstract int YValuesPerPoint { get; set; }

        /// <summary>
        /// Unlike the abstract members, this property and the other concrete auto-properties are
        /// stored by the base class. They start at false, zero or an empty colour.
        /// </summary>
        public bool ToolTipIsHtml { get; set; }

        public abstract ChartValueType XValueType { get; set; }

        public abstract ChartValueType YValueType { get; set; }

        public abstract AxisType XAxisType { get; set; }

        public abstract AxisType YAxisType { get; set; }

        public abstract SeriesChartType ChartType { get; set; }

        public abstract string Legend { get; set; }

        public abstract string ChartArea { get; set; }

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

        public abstract object Tag { get; set; }

        public abstract string AxisLabel { get; set; }

        public abstract string ToolTip { get; set; }

        public Color ToolTipBackColor { get; set; }

        public bool ToolTipIsCustom { get; set; }

        public abstract string Label { get; set; }

        public abstract Font Font { get; set; }

        public abstract Color LabelForeColor { get; set; }

        public abstract Color LabelBackColor { get; set; }

        public abstract Color BackSecondaryColor { get; set; }

        public abstract GradientStyle BackGradientStyle { get; set; }

        public abstract ChartHatchStyle BackHatchStyle { get; set; }

        public bool LabelIsCustom { get; set; }

        public FillPatterns FillPattern { get; set; }

        public Color FillColor { get; set; }

        public double LightnessAdjustment { get; set; }

        public abstract string this[string Name] { get; set; }

        #endregion

        #region Implement IEquatable<Series>

        public abstract bool Equals(Series o);

        #endregion

        #region IDataPointCustomProperties

        public bool HasPointOverrides { get; set; }

        /// <summary>
        /// Null until StoreDefaults runs, and replaced by each later call.
        /// </summary>
        protected DataPointDefaults _defaults = null;

        public void StoreDefaults()
        {
            // This series serves as the property source, so the snapshot holds whatever the
            // derived class's overrides return at this moment.
            _defaults = new DataPointDefaults(this);
            // Every point receives the same snapshot instance, holding the series-level values
            // rather than values taken from the point. Points must not be null.
            foreach (DataPoint pt in Points)
            {
                pt.StoreDefaults(_defaults);
            }
        }

        public abstract void SetDefault(bool clearAll);

        public abstract void SetDefaultAppearance(bool clearAll);

        #endregion

        #region Implement getting and setting CustomProperties

        public abstract void DeleteCustomProperty(string name);

        public abstract string GetCustomProperty(string name);

        public abstract bool IsCustomPropertySet(string name);

        public abstract void SetCustomProperty(string name, string propertyValue);

        #endregion
    }
}
