/*
 * Translates cell formatting between Excel interop values and the model's enums: border styles,
 * weights and positions, colours, alignments, fill patterns and font on/off states. Border reads
 * go through a private check that inspects the line style of the top edge and swallows COM errors,
 * and the public style and weight readers build on it. Many mappings are lossy in the
 * Excel-to-model direction, so several Excel values collapse to one model value and a round trip
 * may not give back the original. Model-to-Excel conversions throw on unlisted enum values, while
 * Excel-to-model conversions fall back to a default.
 */
using System;
using System.Drawing;
using Microsoft.Office.Interop.Excel;
using TalmeVio.Model;
using static TalmeVio.Model.Borders;
using static TalmeVio.Model.CellFormat;

namespace TalmeVio.Excel.Model
{
    public static class FormatConvertor
    {
        /// <summary>
        /// Only the top edge is read, so every reading taken from a whole Borders collection
        /// reflects that edge alone; a range with a bottom border but no top border reads as having
        /// none.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Border GetBorder(Microsoft.Office.Interop.Excel.Borders oBorders)
        {
            return oBorders[XlBordersIndex.xlEdgeTop];
        }

        private static bool HasBorder(Microsoft.Office.Interop.Excel.Borders oBorders, out BorderStyles borderstyle)
        {
            return HasBorder(GetBorder(oBorders), out borderstyle);
        }

        /// <summary>
        /// LineStyle is returned as an object, so the value is first tested as a boxed int and
        /// then, after a second read, as the enum itself; any other value, and any exception from
        /// the COM call, gives None and false. The result is true only when the mapped style is
        /// something other than None.
        /// </summary>
        private static bool HasBorder(Microsoft.Office.Interop.Excel.Border oBorder, out BorderStyles borderstyle)
        {
            try
            {
                var xlLineStyle = oBorder.LineStyle;
                if (xlLineStyle is int i)
                {
                    borderstyle = Convert((XlLineStyle)i);
                    return borderstyle != BorderStyles.None;
                }

                xlLineStyle = oBorder.LineStyle;
                if (xlLineStyle is XlLineStyle style)
                {
                    borderstyle = Convert(style);
                    return borderstyle != BorderStyles.None;
                }

                borderstyle = BorderStyles.None;
                return false;
            }
            catch
            {
                borderstyle = BorderStyles.None;
                return false;
            }
        }

        /// <summary>
        /// Colour is used only when ColourIndex is a real index, not null, DBNull, the none index
        /// or the automatic index; otherwise Color.Empty comes back. Colour may arrive boxed as a
        /// double or an int and is narrowed to int before ColorTranslator.FromOle, which reads the
        /// low byte as red, so 255 gives red and 16711680 (0xFF0000) gives blue.
        /// </summary>
        public static Color ConvertColour(object ColourIndex, object Colour)
        {
            if (ColourIndex != null && ColourIndex != DBNull.Value && (int)ColourIndex != (int)XlColorIndex.xlColorIndexNone &&
                (int)ColourIndex != (int)XlColorIndex.xlColorIndexAutomatic)
            {
                var ovalue = Colour;
                int value;
                if (ovalue is double d) value = (int)d;
                else if (ovalue is int i) value = i;
                else value = (int)(double)ovalue;

                return ColorTranslator.FromOle(value);
            }

            return Color.Empty;
        }

        public static BorderStyles ConvertBorderLineStyle(Microsoft.Office.Interop.Excel.Borders oBorders)
        {
            // The true/false result is dropped; a missing or unreadable border still yields None
            // through the out value.
            HasBorder(oBorders, out var style);
            return style;
        }

        public static BorderStyles ConvertBorderLineStyle(Microsoft.Office.Interop.Excel.Border oBorder)
        {
            HasBorder(oBorder, out var style);
            return style;
        }

        public static BorderWeights ConvertBorderLineWeight(Microsoft.Office.Interop.Excel.Borders oBorders)
        {
            // Weight is read only when the top edge has a visible style; otherwise, or if reading
            // the style failed, Hairline is returned rather than the edge's own weight.
            if (HasBorder(oBorders, out var _))
                return Convert((XlBorderWeight)GetBorder(oBorders).Weight);

            return BorderWeights.Hairline;
        }

        public static BorderWeights ConvertBorderLineWeight(Microsoft.Office.Interop.Excel.Border oBorder)
        {
            if (HasBorder(oBorder, out var _))
                return Convert((XlBorderWeight)oBorder.Weight);
            return BorderWeights.Hairline;
        }

        /// <summary>
        /// Several Excel styles share one model style: slanted dash-dot becomes Dashed, and dot,
        /// dash-dot and dash-dot-dot all become Dotted. Unlisted values give None, which makes
        /// HasBorder treat the edge as having no border.
        /// </summary>
        public static BorderStyles Convert(XlLineStyle val)
        {
            switch (val)
            {
                case XlLineStyle.xlLineStyleNone:
                    return BorderStyles.None;
                case XlLineStyle.xlContinuous:
                    return BorderStyles.Solid;
                case XlLineStyle.xlDash:
                case XlLineStyle.xlSlantDashDot:
                    return BorderStyles.Dashed;
                case XlLineStyle.xlDouble:
                    return BorderStyles.Double;
                case XlLineStyle.xlDot:
                case XlLineStyle.xlDashDot:
                case XlLineStyle.xlDashDotDot:
                    return BorderStyles.Dotted;
                default:
                    return BorderStyles.None;
            }
        }
        #region Font
        /// <summary>
        /// Accepts a raw font property value: ints are read as underline styles, bools map directly
        /// to On and Off, and anything else, such as null or DBNull, gives Automatic.
        /// </summary>
        public static DoFormatting ConvertFontFormatting(object oProperty)
        {
            if (oProperty is int i)
            {
                switch (i)
                {
                    // Only single underline counts as ON and "none" as OFF; double and accounting
                    // underline styles fall to MIXED.
                    case (int)XlUnderlineStyle.xlUnderlineStyleSingle:
                        return DoFormatting.On;
                    case (int)XlUnderlineStyle.xlUnderlineStyleNone:
                        return DoFormatting.Off;
                    default:
                        return DoFormatting.Automatic;
                }
            }
            else if (oProperty is bool b)
            {
                return b ? DoFormatting.On : DoFormatting.Off;
            }
            return DoFormatting.Automatic;
        }
        #endregion

        /// <summary>
        /// Each model style picks one Excel style, so a Dotted border read from a dash-dot edge is
        /// written back as a plain dot line.
        /// </summary>
        public static XlLineStyle Convert(BorderStyles val)
        {
            switch (val)
            {
                case BorderStyles.None:
                    return XlLineStyle.xlLineStyleNone;
                case BorderStyles.Solid:
                    return XlLineStyle.xlContinuous;
                case BorderStyles.Dashed:
                    return XlLineStyle.xlDash;
                case BorderStyles.Double:
                    return XlLineStyle.xlDouble;
                case BorderStyles.Dotted:
                    return XlLineStyle.xlDot;
                default:
                    throw new ArgumentOutOfRangeException(nameof(val));
            }
        }

        /// <summary>
        /// Any weight not listed, as well as xlThin, becomes Thin.
        /// </summary>
        public static BorderWeights Convert(XlBorderWeight val)
        {
            switch (val)
            {
                case XlBorderWeight.xlHairline:
                    return BorderWeights.Hairline;
                case XlBorderWeight.xlThick:
                    return BorderWeights.Thick;
                case XlBorderWeight.xlMedium:
                    return BorderWeights.Medium;
                case XlBorderWeight.xlThin:
                default:
                    return BorderWeights.Thin;
            }
        }

        public static XlBorderWeight Convert(BorderWeights val)
        {
            switch (val)
            {
                case BorderWeights.Hairline:
                    return XlBorderWeight.xlHairline;
                case BorderWeights.Thick:
                    return XlBorderWeight.xlThick;
                case BorderWeights.Thin:
                    return XlBorderWeight.xlThin;
                case BorderWeights.Medium:
                    return XlBorderWeight.xlMedium;
                default:
                    throw new ArgumentOutOfRangeException(nameof(val));
            }
        }

        /// <summary>
        /// Justify, distributed, fill and center-across-selection all collapse to Center; general
        /// and any other value give Automatic.
        /// </summary>
        public static HorizontalAlignments Convert(XlHAlign val)
        {
            switch (val)
            {
                case XlHAlign.xlHAlignJustify:
                case XlHAlign.xlHAlignDistributed:
                case XlHAlign.xlHAlignCenter:
                case XlHAlign.xlHAlignFill:
                case XlHAlign.xlHAlignCenterAcrossSelection:
                    return HorizontalAlignments.Center;
                case XlHAlign.xlHAlignRight:
                    return HorizontalAlignments.Right;
                case XlHAlign.xlHAlignLeft:
                    return HorizontalAlignments.Left;
                default:
                    return HorizontalAlignments.Automatic;
            }
        }

        /// <summary>
        /// Automatic is written as the general alignment, the reverse of the fallback used when
        /// reading.
        /// </summary>
        public static XlHAlign Convert(HorizontalAlignments val)
        {
            switch (val)
            {
                case HorizontalAlignments.Left:
                    return XlHAlign.xlHAlignLeft;
                case HorizontalAlignments.Right:
                    return XlHAlign.xlHAlignRight;
                case HorizontalAlignments.Center:
                    return XlHAlign.xlHAlignCenter;
                case HorizontalAlignments.Automatic:
                    return XlHAlign.xlHAlignGeneral;
                default:
                    throw new ArgumentOutOfRangeException(nameof(val));
            }
        }

        /// <summary>
        /// Bottom and every unlisted value read as Bottom, so reading never produces Automatic
        /// here.
        /// </summary>
        public static VerticalAlignments Convert(XlVAlign val)
        {
            switch (val)
            {
                case XlVAlign.xlVAlignTop:
                    return VerticalAlignments.Top;
                case XlVAlign.xlVAlignCenter:
                case XlVAlign.xlVAlignJustify:
                case XlVAlign.xlVAlignDistributed:
                    return VerticalAlignments.Center;
                default:
                    return VerticalAlignments.Bottom;
            }
        }

        /// <summary>
        /// Automatic and Bottom both write the bottom alignment, so Automatic comes back as Bottom
        /// after a write and re-read.
        /// </summary>
        public static XlVAlign Convert(VerticalAlignments val)
        {
            switch (val)
            {
                case VerticalAlignments.Bottom:
                case VerticalAlignments.Automatic:
                    return XlVAlign.xlVAlignBottom;
                case VerticalAlignments.Top:
                    return XlVAlign.xlVAlignTop;
                case VerticalAlignments.Center:
                    return XlVAlign.xlVAlignCenter;
                default:
                    throw new ArgumentOutOfRangeException(nameof(val));
            }
        }


        /// <summary>
        /// Only the four outer edges are mapped; diagonal and inside border indexes throw
        /// ArgumentException.
        /// </summary>
        public static BorderPositions Convert(XlBordersIndex val)
        {
            switch (val)
            {
                case XlBordersIndex.xlEdgeTop:
                    return BorderPositions.Top;
                case XlBordersIndex.xlEdgeLeft:
                    return BorderPositions.Left;
                case XlBordersIndex.xlEdgeRight:
                    return BorderPositions.Right;
                case XlBordersIndex.xlEdgeBottom:
                    return BorderPositions.Bottom;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Conditional formats address their borders with the xlTop, xlLeft, xlRight and xlBottom
        /// constants rather than the edge indexes, so that path casts the Constants value to
        /// XlBordersIndex to share one return type.
        /// </summary>
        public static XlBordersIndex Convert(BorderPositions val, bool isConditonalFormat)
        {
            if (!isConditonalFormat)
            {
                return Convert(val);
            }

            return (XlBordersIndex)ConvertConditionalFormat(val);
        }

        private static XlBordersIndex Convert(BorderPositions val)
        {
            switch (val)
            {
                case BorderPositions.Top:
                    return XlBordersIndex.xlEdgeTop;
                case BorderPositions.Left:
                    return XlBordersIndex.xlEdgeLeft;
                case BorderPositions.Right:
                    return XlBordersIndex.xlEdgeRight;
                case BorderPositions.Bottom:
                    return XlBordersIndex.xlEdgeBottom;
                default:
                    throw new ArgumentException();
            }
        }

        private static Constants ConvertConditionalFormat(BorderPositions val)
        {
            switch (val)
            {
                case BorderPositions.Top:
                    return Constants.xlTop;
                case BorderPositions.Left:
                    return Constants.xlLeft;
                case BorderPositions.Right:
                    return Constants.xlRight;
                case BorderPositions.Bottom:
                    return Constants.xlBottom;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Both pattern conversions are plain casts with no range check, so they rely on the two
        /// enums using the same numeric values; a value with no match passes through unchanged as a
        /// number.
        /// </summary>
        public static Patterns Convert(this XlPattern val) => (Patterns)val;

        public static XlPattern Convert(this Patterns val) => (XlPattern)val;
    }
}
