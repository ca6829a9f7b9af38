/*
 * Holds the color, weight and style of one border line and compares, copies and resets them. The
 * static methods accept any IBorder, and the instance methods pass this to them, so compare, copy
 * and reset behave the same for every IBorder they are given. The reset state is Unset style, Thin
 * weight and an empty color, and both the constructor and Clear set it.
 */
using System.Drawing;
using System.Xml.Serialization;
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class Border : IBorder
    {

        public Border()
        {
            Color = Color.Empty;
            Weight = Borders.BorderWeights.Thin;
            Style = Borders.BorderStyles.Unset;
        }

        public Color Color { get; set; }

        public Borders.BorderWeights Weight { get; set; }

        public Borders.BorderStyles Style { get; set; }

        /// <summary>
        /// Integer form of Color for storage. Color.Empty reads as -1, and writing -1 gives back
        /// Color.Empty; any other value goes through ColorTranslator.
        /// </summary>
        public int ColorOle
        {
            get { return CellFormat.ToOle(Color); }
            set { Color = CellFormat.FromOle(value); }
        }

        /// <summary>
        ///  Compare another border with Our border
        /// </summary>
        /// <param name="other">IBorder to compare with</param>
        /// <returns>True if the borders is the same</returns>
        public static bool Matches(IBorder first, IBorder other)
        {
            // System.Drawing.Color equality also compares how a color was made, so a named color
            // and the same ARGB built with FromArgb do not match.
            return (first.Weight == other.Weight) && (first.Style == other.Style) && (first.Color == other.Color);
        }

        public bool Matches(IBorder other)
        {
            return Matches(this, other);
        }

        public static void CopyFrom(IBorder src, IBorder dest)
        {
            dest.Weight = src.Weight;
            dest.Style = src.Style;
            dest.Color = src.Color;
        }

        public void CopyFrom(IBorder src)
        {
            CopyFrom(src, this);
        }

        public void Clear()
        {
            Clear(this);
        }

        public static void Clear(IBorder border)
        {
            border.Style = Borders.BorderStyles.Unset;
            border.Weight = Borders.BorderWeights.Thin;
            border.Color = Color.Empty;
        }

    }

}
