/*
 * Turns a cell format into CSS property/value pairs and hands them to one of several sinks: a
 * dictionary, an ASP.NET style collection, a text writer as a CSS rule, or a JSON object string.
 * Every public WriteCss overload and ToJson routes through the private callback-based WriteCss, so
 * each sink receives the same properties in the same order. That core method emits a property only
 * when the format actually sets it. It relies on WriteBorder for edges, GetIndentPixels for indent
 * padding and QuoteFontName for font families. The static constructor reads the web app directory
 * once, and that directory prefixes pattern image URLs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using TalmeVio.Model;
using Borders = TalmeVio.Model.Borders;

namespace TalmeVio.View
{

    public static class CellFormatMethods
    {
        /// <summary>
        /// Set once in the static constructor and used only as the URL prefix for pattern
        /// background images.
        /// </summary>
        private static string _webAppDir;

        static CellFormatMethods()
        {
            ServiceProvider.Current.TryGetInstance("WebAppDir", out _webAppDir);
        }

        public static void WriteCss(this CellFormat fmt, Dictionary<string, string> customStyles)
        {
            // The indexer assignment overwrites any key already in the dictionary, so repeated
            // calls update values instead of throwing.
            WriteCss(fmt, (k, v) => customStyles[k] = v);
        }

        public static void WriteCss(this CellFormat fmt, CssStyleCollection style)
        {
            WriteCss(fmt, (k, v) => style[k] = v);
        }

        public static void WriteCss(this CellFormat fmt, TextWriter writer)
        {
            // Builds a class selector from the format name, so a format named "hdr" produces a
            // rule starting ".hdr{".
            WriteCss(fmt, writer, "." + fmt.Name);
        }

        public static void WriteCss(this CellFormat fmt, TextWriter writer, string CssSelector)
        {
            writer.Write(CssSelector + "{");
            // Each pair is appended as "key:value;" inside the braces, giving for example
            // ".hdr{font-size:10pt;font-weight:bold;}".
            WriteCss(fmt, (k, v) => writer.Write(k + ":" + v + ";"));
            writer.WriteLine("}");
        }

        public static string ToJson(this CellFormat fmt)
        {
            StringBuilder sb = new StringBuilder("{");
            // The lambda captures sep, so the first pair gets no leading comma and every later
            // pair is preceded by one.
            string sep = "";
            WriteCss(fmt, (k, v) =>
            {
                sb.Append(sep + JavaScript.WriteJson(k, (object)v));
                sep = ",";
            });
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Shared emitter: each check below calls writecss only for values the format sets, so an
        /// empty format produces no properties at all.
        /// </summary>
        private static void WriteCss(CellFormat fmt, Action<string, string> writecss)
        {
            if (!string.IsNullOrEmpty(fmt.FontFamily))
            {
                writecss("font-family", QuoteFontName(fmt.FontFamily));
            }

            // A value of -1 or lower means no size, but 0 still emits "0pt".
            if (fmt.FontSize > -1)
            {
                writecss("font-size", fmt.FontSize + "pt");
            }

            if (fmt.ForeColor != System.Drawing.Color.Empty)
            {
                writecss("color", System.Drawing.ColorTranslator.ToHtml(fmt.ForeColor));
            }

            if (fmt.BackColor != System.Drawing.Color.Empty)
            {
                writecss("background-color", System.Drawing.ColorTranslator.ToHtml(fmt.BackColor));
            }

            // On and Off emit explicit values, while any other DoFormatting value emits nothing,
            // leaving the inherited style in place; the italic, underline and wrap checks below
            // follow the same pattern.
            if (fmt.Bold == CellFormat.DoFormatting.On)
            {
                writecss("font-weight", "bold");
            }
            else if (fmt.Bold == CellFormat.DoFormatting.Off)
            {
                writecss("font-weight", "normal");
            }

            if (fmt.Italic == CellFormat.DoFormatting.On)
            {
                writecss("font-style", "italic");
            }
            else if (fmt.Italic == CellFormat.DoFormatting.Off)
            {
                writecss("font-style", "normal");
            }

            if (fmt.Underline == CellFormat.DoFormatting.On)
            {
                writecss("text-decoration", "underline");
            }
            else if (fmt.Underline == CellFormat.DoFormatting.Off)
            {
                writecss("text-decoration", "none");
            }

            if (fmt.WrapText == CellFormat.DoFormatting.On)
            {
                // pre-wrap keeps line breaks and spaces while still wrapping, and the two break
                // rules let long words split instead of overflowing the cell.
                writecss("white-space", "pre-wrap");
                writecss("word-wrap", "break-word");
                writecss("word-break", "break-word");
            }
            else if (fmt.WrapText == CellFormat.DoFormatting.Off)
            {
                // With wrapping off, pre keeps whitespace and never wraps.
                writecss("white-space", "pre");
            }

            switch (fmt.TextAlignment)
            {
                // Alignment values other than the three listed cases emit no text-align.
                case CellFormat.HorizontalAlignments.Left:
                    writecss("text-align", "left");
                    break;
                case CellFormat.HorizontalAlignments.Center:
                    writecss("text-align", "center");
                    break;
                case CellFormat.HorizontalAlignments.Right:
                    writecss("text-align", "right");
                    break;
            }

            switch (fmt.VerticalAlignment)
            {
                case CellFormat.VerticalAlignments.Top:
                    writecss("vertical-align", "top");
                    break;
                case CellFormat.VerticalAlignments.Center:
                    // CSS has no "center" for vertical-align, so Center maps to "middle".
                    writecss("vertical-align", "middle");
                    break;
                case CellFormat.VerticalAlignments.Bottom:
                    writecss("vertical-align", "bottom");
                    break;
            }

            // When all four edges match, one unsuffixed set of border properties is written from
            // the top edge; otherwise each edge gets its own suffixed properties.
            if (Borders.AllEdgesMatch(fmt.Borders))
            {
                var border = fmt.Borders[Borders.BorderPositions.Top];
                WriteBorder(writecss, border, null);
            }
            else
            {
                WriteBorder(writecss, fmt.Borders[Borders.BorderPositions.Top], "top");
                WriteBorder(writecss, fmt.Borders[Borders.BorderPositions.Right], "right");
                WriteBorder(writecss, fmt.Borders[Borders.BorderPositions.Bottom], "bottom");
                WriteBorder(writecss, fmt.Borders[Borders.BorderPositions.Left], "left");
            }

            if (fmt.IndentLevel > 0)
            {
                // Padding goes on the side the text is aligned to; for example, right-aligned text
                // at indent level 2 gets padding-right of 26px.
                string side = fmt.TextAlignment == CellFormat.HorizontalAlignments.Right ? "right" : "left";
                writecss("padding-" + side, GetIndentPixels(fmt.IndentLevel) + "px");
            }

            // Needs both a non-automatic pattern and a pattern color; the URL passes the OLE color
            // and the pattern's numeric value in invariant culture.
            if (!CellFormat.PatternIsAutomatic(fmt.Pattern) && fmt.PatternColor != System.Drawing.Color.Empty)
            {
                writecss("background-image", "url('" + _webAppDir + "/WebForm/Shape.aspx?t=p&c=" + fmt.PatternColorOle.ToString(CultureInfo.InvariantCulture) + "&p=" + ((int)fmt.Pattern).ToString(CultureInfo.InvariantCulture) + "')");
            }
        }

        /// <summary>
        /// For example, level 1 gives 14px and level 3 gives 38px.
        /// </summary>
        public static int GetIndentPixels(int indentLevel)
        {
            //Excel indent is 0.5 of a char, which is ~12 px default
            return (indentLevel * 12) + 2;
        }


        private static void WriteBorder(Action<string, string> writecss, IBorder borderToWrite, string edge)
        {
            // An empty or null edge gives "border-color", while "top" gives "border-top-color".
            edge = string.IsNullOrEmpty(edge) ? "-" : "-" + edge + "-";

            // The color is written independently of the style, so an Unset style can still produce
            // a border color.
            if (borderToWrite.Color != System.Drawing.Color.Empty)
            {
                writecss("border" + edge + "color", System.Drawing.ColorTranslator.ToHtml(borderToWrite.Color));
            }

            // An Unset style writes neither width nor style.
            if (borderToWrite.Style != Borders.BorderStyles.Unset)
            {
                if (borderToWrite.Style == Borders.BorderStyles.None)
                {
                    writecss("border" + edge + "style", "none");
                }
                else if (borderToWrite.Weight == Borders.BorderWeights.Hairline)
                {
                    //excel's hairline has no real equivalent in css, so approximate:
                    writecss("border" + edge + "width", "1px");
                    writecss("border" + edge + "style", "dotted");
                }
                else
                {
                    // The weight enum's numeric value becomes the pixel width.
                    writecss("border" + edge + "width", ((int)borderToWrite.Weight).ToString() + "px");
                    writecss("border" + edge + "style", BorderStyleToCss(borderToWrite.Style));
                }
            }
        }


        public static string BorderStyleToCss(Borders.BorderStyles style)
        {
            switch (style)
            {
                case Borders.BorderStyles.Solid: return "solid";
                case Borders.BorderStyles.Dotted: return "dotted";
                case Borders.BorderStyles.Dashed: return "dashed";
                case Borders.BorderStyles.Double: return "double";
                // Any style not listed falls back to solid.
                default: return "solid";
            }
        }

        public static string GetCss(this BoxModelElement elem, float PointToPixelRatio)
        {
            // When all four sides are equal it returns a single value; for example, 10 on every
            // side with a ratio of 1.333 gives 13.33, which format "0" rounds to "13px".
            if (elem.Top == elem.Right && elem.Top == elem.Bottom && elem.Top == elem.Left)
            {
                return (elem.Top * PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px";
            }

            // Otherwise it returns four values in CSS shorthand order: top, right, bottom, left.
            return (elem.Top * PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px "
                + (elem.Right * PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px "
                + (elem.Bottom * PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px "
                + (elem.Left * PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px";
        }

        public static string QuoteFontName(string fontName)
        {
            // Strips one pair of matching outer quotes, single or double, before the space check
            // below.
            if (fontName.StartsWith("'") && fontName.EndsWith("'") ||
                fontName.StartsWith("\"") && fontName.EndsWith("\""))
            {
                fontName = fontName.Substring(1, fontName.Length - 2);
            }

            // Names containing a space are wrapped in single quotes, so "\"Times New Roman\""
            // becomes 'Times New Roman', while Arial is returned unchanged.
            if (!string.IsNullOrEmpty(fontName) && fontName.IndexOf(' ') != -1)
            {
                return "'" + fontName + "'";
            }

            return fontName;
        }
    }
}
