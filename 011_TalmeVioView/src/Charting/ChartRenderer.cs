/*
 * Converts cell formatting (back color, the all-positions border and the fill pattern) into the
 * settings of a chart custom series template. CopySettings does the copying and uses the two
 * mapping helpers. Each setting becomes null when the cell leaves it empty, unset or automatic.
 */
using System.Drawing;
using System.Linq;
using TalmeVio.Model;
using static TalmeVio.Model.Borders;

namespace TalmeVio.View.Charting
{
    internal static class ChartRenderer
    {
        /// <summary>
        /// None or Unset styles give a width of 0 whatever the weight; otherwise Thick maps to 2,
        /// Medium to 3 and any other weight to 1.
        /// </summary>
        internal static int BorderWeightToInt(BorderStyles style, BorderWeights weight)
        {
            if (style == BorderStyles.None || style == BorderStyles.Unset)
            {
                return 0;
            }

            switch (weight)
            {
                case BorderWeights.Thick:
                    return 2;
                case BorderWeights.Medium:
                    return 3;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Solid maps to no hatch, and each direction shares one hatch with its Light variant; any
        /// pattern not listed, Patterns.None included, falls through to Hatch_Cross, so this method
        /// never returns null.
        /// </summary>
        internal static TalmeVio.Model.Charting.FillPatterns? PatternsToFillPattern(Patterns pattern)
        {
            switch (pattern)
            {
                case Patterns.Solid:
                    return TalmeVio.Model.Charting.FillPatterns.None;
                case Patterns.Vertical:
                case Patterns.LightVertical:
                    return TalmeVio.Model.Charting.FillPatterns.Hatch_Vertical;
                case Patterns.Horizontal:
                case Patterns.LightHorizontal:
                    return TalmeVio.Model.Charting.FillPatterns.Hatch_Horizontal;
                case Patterns.Up:
                case Patterns.LightUp:
                    return TalmeVio.Model.Charting.FillPatterns.Hatch_ForwardDiagonal;
                case Patterns.Down:
                case Patterns.LightDown:
                    return TalmeVio.Model.Charting.FillPatterns.Hatch_BackwardDiagonal;
            }

            return TalmeVio.Model.Charting.FillPatterns.Hatch_Cross;
        }

        internal static void CopySettings(CellFormat from, TalmeVio.Model.Charting.CustomSeriesTemplate to)
        {
            if (from.BackColor == Color.Empty)
            {
                to.Color = null;
            }
            else
            {
                to.Color = from.BackColor;
            }

            // Only the All-positions border is read; when its style is Unset, style, width and
            // color are cleared together.
            var border = from.Borders[BorderPositions.All];
            if (border.Style == BorderStyles.Unset)
            {
                to.BorderStyle = null;
                to.BorderWidth = null;
                to.BorderColor = null;
            }
            else
            {
                to.BorderStyle = border.Style;
                to.BorderWidth = BorderWeightToInt(border.Style, border.Weight);
                // An empty border color becomes the SeriesColor value of CustomSeriesTemplate
                // rather than a concrete color.
                to.BorderColor = border.Color == Color.Empty ? TalmeVio.Model.Charting.CustomSeriesTemplate.SeriesColor : border.Color;
            }

            // None and Automatic both clear the fill pattern, so PatternsToFillPattern is never
            // reached with either of them from here.
            if (from.Pattern == Patterns.None || from.Pattern == Patterns.Automatic)
            {
                to.FillPattern = null;
            }
            else
            {
                to.FillPattern = ChartRenderer.PatternsToFillPattern(from.Pattern);
            }
        }
    }
}
