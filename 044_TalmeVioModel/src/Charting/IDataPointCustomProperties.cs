/*
 * Lists the appearance settings that a series and its data points share. Code that styles a chart
 * can then set colour, border, marker, label and fill through this one type without knowing which
 * of the two it holds.
 */
using System.Drawing;

namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// The appearance settings that a whole series and each of its data points both carry; a
    /// point's value overrides the series' one.
    /// </summary>
    public interface IDataPointCustomProperties
    {
        Color Color { get; set; }
        Color BorderColor { get; set; }
        Borders.BorderStyles BorderDashStyle { get; set; }
        int BorderWidth { get; set; }
        Color MarkerColor { get; set; }
        Color MarkerBorderColor { get; set; }
        int MarkerBorderWidth { get; set; }
        MarkerStyle MarkerStyle { get; set; }
        int MarkerSize { get; set; }
        string MarkerImage { get; set; }
        string OriginalMarkerImage { get; set; }
        Color MarkerImageTransparentColor { get; set; }
        string AxisLabel { get; set; }
        string ToolTip { get; set; }
        string Label { get; set; }
        Font Font { get; set; }
        Color LabelForeColor { get; set; }
        Color LabelBackColor { get; set; }
        Color BackSecondaryColor { get; set; }
        GradientStyle BackGradientStyle { get; set; }
        ChartHatchStyle BackHatchStyle { get; set; }
        /// <summary>
        /// On DataPoint these three are plain stored properties rather than abstract ones, so they
        /// stay with the point whatever the back-end.
        /// </summary>
        FillPatterns FillPattern { get; set; }
        Color FillColor { get; set; }
        double LightnessAdjustment { get; set; }
        object Tag { get; set; }
        /// <summary>
        /// Reads or writes a named custom property as a string; which names mean anything is up to
        /// the implementing back-end.
        /// </summary>
        string this[string name] { get; set; }
        void SetDefaultAppearance(bool clearAll);
    }
}
