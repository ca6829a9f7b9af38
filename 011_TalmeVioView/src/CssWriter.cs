/*
 * Translates a cell format into CSS declarations. One private method decides which properties a
 * format sets and hands each name and value to a callback. The public overloads only choose where
 * those pairs go: a string dictionary, a web control style collection, a selector rule written to
 * a TextWriter, or a JSON object string. Borders use shorthand properties when all four edges
 * match, and subclasses can turn that off or change how border weights map to pixels. Static
 * helpers turn border styles, box spacing and font names into CSS text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.IO;
using System.Threading;
using System.Web.UI;
using TalmeVio.Model;
using static TalmeVio.Model.CellFormat;
using static TalmeVio.Model.Borders;

namespace TalmeVio.View
{
    public class CssWriter
    {
        /// <summary>
        /// Cached result of WebAppDir, filled on first read.
        /// </summary>
        private string _webAppDir;

        private string WebAppDir
        {
            get
            {
                // EnsureInitialized refuses a null result from its factory, so a missing value
                // becomes an empty string. That still caches, and pattern image URLs then start at
                // /WebForm.
                return LazyInitializer.EnsureInitialized(ref _webAppDir, () =>
                {
                    ServiceProvider.Current.TryGetInstance("WebAppDir", out string d);
                    return d ?? "";
                });
            }
        }

        public void WriteCss(CellFormat fmt, Dictionary<string, string> customStyles)
        {
            // Indexer assignment adds each property or overwrites an entry that already has the
            // same key.
            WriteCss(fmt, (k, v) => customStyles[k] = v);
        }

        public void WriteCss(CellFormat fmt, CssStyleCollection style)
        {
            WriteCss(fmt, (k, v) => style[k] = v);
        }

        public void WriteCss(CellFormat fmt, TextWriter writer)
        {
            // The format's name becomes a class selector, so a format named Header gives a rule
            // like .Header{font-weight:bold;}.
            WriteCss(fmt, writer, "." + fmt.Name);
        }

        public void WriteCss(CellFormat fmt, TextWriter writer, String CssSelector)
        {
            writer.Write(CssSelector + "{");
            // Values are written unescaped, one name:value; pair per property, all on one line.
            WriteCss(fmt, (k, v) => writer.Write(k + ":" + v + ";"));
            writer.WriteLine("}");
        }

        public String ToJson(CellFormat fmt)
        {
            var sb = new StringBuilder("{");
            // The lambda captures sep and sets it after the first pair, so only later pairs get a
            // leading comma.
            String sep = "";
            WriteCss(fmt, (k, v) =>
            {
                sb.Append(sep + JavaScript.WriteJson(k, v));
                sep = ",";
            });
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// A property is passed to writecss only when the format sets it, so unset attributes stay
        /// out and can inherit from surrounding styles.
        /// </summary>
        private void WriteCss(CellFormat fmt, Action<string, string> writecss)
        {
            if (!String.IsNullOrEmpty(fmt.FontFamily))
                writecss("font-family", QuoteFontName(fmt.FontFamily));
            // -1 marks an unset size; a size of 0 is still written, as 0pt.
            if (fmt.FontSize > -1)
                writecss("font-size", fmt.FontSize.ToString() + "pt");
            if (fmt.ForeColor != Color.Empty)
                writecss("color", ColorTranslator.ToHtml(fmt.ForeColor));
            if (fmt.BackColor != Color.Empty)
                writecss("background-color", ColorTranslator.ToHtml(fmt.BackColor));

            // DoFormatting has three states: On and Off each force a value, and any other value
            // writes nothing.
            if (fmt.Bold == DoFormatting.On)
                writecss("font-weight", "bold");
            else if (fmt.Bold == DoFormatting.Off)
                writecss("font-weight", "normal");

            if (fmt.Italic == DoFormatting.On)
                writecss("font-style", "italic");
            else if (fmt.Italic == DoFormatting.Off)
                writecss("font-style", "normal");

            if (fmt.Underline == DoFormatting.On)
                writecss("text-decoration", "underline");
            else if (fmt.Underline == DoFormatting.Off)
                writecss("text-decoration", "none");

            // On keeps whitespace but lets long words wrap; Off keeps whitespace and holds the
            // text on one line.
            if (fmt.WrapText == DoFormatting.On)
            {
                writecss("white-space", "pre-wrap");
                writecss("word-wrap", "break-word");
                writecss("word-break", "break-word");
            }
            else if (fmt.WrapText == DoFormatting.Off)
            {
                writecss("white-space", "pre");
            }

            // Any alignment other than the three listed writes no text-align.
            switch (fmt.TextAlignment)
            {
                case HorizontalAlignments.Left:
                    writecss("text-align", "left");
                    break;
                case HorizontalAlignments.Center:
                    writecss("text-align", "center");
                    break;
                case HorizontalAlignments.Right:
                    writecss("text-align", "right");
                    break;
            }

            switch (fmt.VerticalAlignment)
            {
                case VerticalAlignments.Top:
                    writecss("vertical-align", "top");
                    break;
                case VerticalAlignments.Center:
                    writecss("vertical-align", "middle");
                    break;
                case VerticalAlignments.Bottom:
                    writecss("vertical-align", "bottom");
                    break;
            }


            // When all edges match, one call with no edge name writes shorthand names such as
            // border-color. A subclass can return false from CanMatchBorders to always get the
            // four per-edge properties.
            if (CanMatchBorders && Borders.AllEdgesMatch(fmt.Borders))
            {
                WriteBorder(writecss, fmt.Borders, BorderPositions.Top, null);
            }
            else
            {
                WriteBorder(writecss, fmt.Borders, BorderPositions.Top, "top");
                WriteBorder(writecss, fmt.Borders, BorderPositions.Right, "right");
                WriteBorder(writecss, fmt.Borders, BorderPositions.Bottom, "bottom");
                WriteBorder(writecss, fmt.Borders, BorderPositions.Left, "left");
            }

            if (fmt.IndentLevel > 0)
            {
                // The indent goes on the side the text is aligned to: right padding for
                // right-aligned text, left padding otherwise.
                String align = fmt.TextAlignment == HorizontalAlignments.Right ? "right" : "left";
                writecss("padding-" + align, GetIndentPixels(fmt.IndentLevel).ToString() + "px");
            }

            if (!PatternIsAutomatic(fmt.Pattern) && fmt.PatternColor != Color.Empty)
            {
                // Pattern fills come from an image served under WebAppDir. The OLE color and
                // pattern number are written with invariant culture so the query string does not
                // depend on locale.
                writecss("background-image", "url('" + WebAppDir + "/WebForm/Shape.aspx?t=p&c="
                    + fmt.PatternColorOle.ToString(CultureInfo.InvariantCulture) + "&p="
                    + ((int)fmt.Pattern).ToString(CultureInfo.InvariantCulture) + "')");
            }
        }

        public static int GetIndentPixels(int indentLevel)
        {
            // Each level adds 12 pixels to a 2 pixel base, so level 2 gives 26.
            return indentLevel * 12 + 2;
        }

        /// <summary>
        /// Writes color, width and style for one edge. A null or empty edge gives names like
        /// border-color, while "top" gives border-top-color.
        /// </summary>
        private void WriteBorder(Action<string, string> writecss, IBorders borders, 
                                BorderPositions positionToWrite, string edge)
        {
            var border = borders[positionToWrite];
            edge = String.IsNullOrEmpty(edge) ? "-" : "-" + edge + "-";
            if (border.Color != Color.Empty)
                writecss("border" + edge + "color", ColorTranslator.ToHtml(border.Color));

            // An unset style writes only the color; None writes style none and no width.
            if (border.Style != BorderStyles.Unset)
            {
                if (border.Style == BorderStyles.None)
                    writecss("border" + edge + "style", "none");
                else
                {
                    if (border.Weight == BorderWeights.Hairline)
                    {
                        writecss("border" + edge + "width", "1px");
                        writecss("border" + edge + "style", "dotted"); //stop hairline styles appearing chunky
                    }
                    else
                    {
                        // By default the width in pixels is the weight enum's numeric value;
                        // subclasses can change it per edge.
                        writecss("border" + edge + "width", GetBorderWeight(border.Weight, positionToWrite).ToString() + "px");
                        writecss("border" + edge + "style", BorderStyleToCss(border.Style));
                    }
                }
            }
        }

        protected virtual bool CanMatchBorders => true;

        protected virtual int GetBorderWeight(BorderWeights weight, BorderPositions positionToWrite)
        {
            return (int)weight;
        }

        public static String BorderStyleToCss(BorderStyles style)
        {
            // Any style not listed here maps to solid.
            switch (style)
            {
                case BorderStyles.Solid:
                    return "solid";
                case BorderStyles.Dotted:
                    return "dotted";
                case BorderStyles.Dashed:
                    return "dashed";
                case BorderStyles.Double:
                    return "double";
            }

            return "solid";
        }

        

        /// <summary>
        /// Builds a CSS box value from four point sizes, scaled to pixels and rounded to whole
        /// numbers. It gives one value when all edges are equal, otherwise top, right, bottom,
        /// left. Edges all 3 at ratio 1.333 give 4px; 2,4,2,4 at ratio 1.5 give 3px 6px 3px 6px.
        /// </summary>
        public static String GetCss(BoxModelElement elem, float PointToPixelRatio)
        {
            if (elem.Top == elem.Right && elem.Top == elem.Bottom && elem.Top == elem.Left)
                return (elem.Top * PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px";
            else
                return (elem.Top * PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px "
                + (elem.Right * PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px "
                + (elem.Bottom * PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px "
                + (elem.Left * PointToPixelRatio).ToString("0", CultureInfo.InvariantCulture) + "px"
                ;
        }

        public static String QuoteFontName(String fontName)
        {
            // One pair of matching outer quotes is removed first, so names that are already quoted
            // do not get quoted twice.
            if ((fontName.StartsWith("'") && fontName.EndsWith("'")) ||
                (fontName.StartsWith("\"") && fontName.EndsWith("\"")))
                fontName = fontName.Substring(1, fontName.Length - 2);

            // Only names containing a space are wrapped in single quotes: Times New Roman becomes
            // 'Times New Roman', and Arial stays as it is.
            if (!String.IsNullOrEmpty(fontName) && fontName.IndexOf(' ') != -1)
                return "'" + fontName + "'";
            else
                return fontName;
        }
    }
}
