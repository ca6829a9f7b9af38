/*
 * Converts chart-model objects into the JSON objects the browser chart script draws. Static
 * helpers turn colours into HTML strings, which the font, format, border, axis and per-point
 * helpers all reuse. A chart-specific subclass calls these while building its output, and can
 * override GetAxis and ChartJsSupportsPropPerPoint to change how axes are built and which
 * per-point arrays are sent. Titles are resolved against the workbook passed in, and footnote
 * labels are numbered from a zero-based index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.View.Charting.Json;
using static TalmeVio.Model.SmallMultipleChart;
using Axis = TalmeVio.Model.Charting.Axis;
using Font = TalmeVio.View.Charting.Json.Font;
using Series = TalmeVio.View.Charting.Json.Series;
using Title = TalmeVio.View.Charting.Json.Title;

namespace TalmeVio.View.Charting
{
    /// <summary>
    /// Shared conversions from the chart model into the JSON objects the browser chart script
    /// draws: colours, fonts, formats, titles, axes, series values and per-point overrides.
    /// </summary>
    public abstract class JsonChartRenderer
    {
        /// <summary>
        /// The data engine and workbook are stored only for subclasses to read; nothing in this
        /// class uses them.
        /// </summary>
        protected JsonChartRenderer(DataEngine de, Workbook book)
        {
            DataEngine = de;
            Book = book;
        }

        public DataEngine DataEngine { get; private set; }
        public Workbook Book { get; private set; }

        #region Colours, fonts and formats

        /// <summary>"#rrggbb", or "rgba(...)" when the colour or the transparency (0..1) lets the background show; null for an empty colour.</summary>
        internal static string ToHtml(Color c, double transparency = 0)
        {
            return ToHtml(c, Color.Empty, transparency);
        }

        internal static string ToHtml(Color c, Color defaultColor, double transparency = 0)
        {
            if (c.IsEmpty)
                c = defaultColor;
            if (c.IsEmpty)
                return null;
            // Alpha combines the colour's own alpha with the transparency. Opaque red with
            // transparency 0.25 gives 255/255 * 0.75 = 0.75, so the result is
            // "rgba(255,0,0,0.75)". With transparency 0 the alpha is 1, and the result is
            // "#ff0000".
            double alpha = c.A / 255d * (1 - transparency);
            // Fully opaque colours use the short lower-case hex form; anything below 1 needs rgba
            // so the background can show through.
            if (alpha >= 1)
                return string.Format("#{0:x2}{1:x2}{2:x2}", c.R, c.G, c.B);
            // InvariantCulture keeps the decimal point a dot under cultures that write a comma,
            // which an rgba string needs.
            return string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3:0.###})", c.R, c.G, c.B, alpha);
        }

        /// <summary>
        /// This is GetFormat without the scaling and without the back colour or vertical alignment,
        /// so the result holds font fields only.
        /// </summary>
        internal Font GetFont(CellFormat format)
        {
            if (format == null)
                return null;
            var font = new Font();
            FillFont(font, format, 1f);
            return font;
        }

        /// <summary>The cell format as JSON, its font size multiplied by scale.</summary>
        internal Format GetFormat(CellFormat format, float scale = 1f)
        {
            if (format == null)
                return null;
            var f = new Format();
            FillFont(f, format, scale);
            f.backColor = ToHtml(format.BackColor);
            f.verticalAlignment = format.VerticalAlignment.ToString();
            return f;
        }

        /// <summary>
        /// Font fields are filled in place, so the same code serves both Font and Format, which
        /// receives the same fields here. A format flag that is not On leaves weight, style and
        /// decoration null rather than "normal".
        /// </summary>
        private static void FillFont(Font font, CellFormat format, float scale)
        {
            font.fontName = format.FontFamily;
            // Math.Round rounds halves to even: a 9pt font at scale 1.5 gives 13.5, which becomes
            // 14, while 11pt gives 16.5, which becomes 16.
            font.fontSize = (int)Math.Round(format.FontSize * scale);
            font.foreColor = ToHtml(format.ForeColor);
            font.fontWeight = format.Bold == CellFormat.DoFormatting.On ? "bold" : null;
            font.fontStyle = format.Italic == CellFormat.DoFormatting.On ? "italic" : null;
            font.textDecoration = format.Underline == CellFormat.DoFormatting.On ? "underline" : null;
        }

        internal Format.Border GetBorder(IBorder border)
        {
            // A border with style None is sent as no border at all, not as a border object with
            // style 0.
            if (border == null || border.Style == Borders.BorderStyles.None)
                return null;
            // Style and weight are sent as the enum's integer values, so the script has to use the
            // same numbering.
            return new Format.Border { style = (int)border.Style, weight = (int)border.Weight, color = ToHtml(border.Color) };
        }

        #endregion

        #region Titles and labels

        internal Title GetTitle(TalmeVio.Model.Charting.JSCharting.Title title, Workbook book)
        {
            // An invisible title yields null, exactly like a missing one.
            if (title == null || !title.Visible)
                return null;
            return new Title
            {
                mainTitle = GetTitlePart(title.MainTitle, book),
                subTitle = GetTitlePart(title.SubTitle, book)
            };
        }

        private TitlePart GetTitlePart(TalmeVio.Model.Charting.JSCharting.ChartLabel label, Workbook book)
        {
            // A label with null or empty HTML drops that part of the title, so a title can have a
            // subtitle without a main title.
            if (string.IsNullOrEmpty(label?.Html))
                return null;
            var resolver = new HtmlTextResolver(book.CurrentCulture, DataSourceTypes.TableQuery);
            // Workbook placeholders in the HTML are replaced first, using the workbook's culture,
            // and then only the body part of the result is kept.
            return new TitlePart { html = resolver.GetBodyHtml(resolver.ResolveExcelPlaceholders(book, label.Html, "HTML")) };
        }

        /// <summary>The footnote label for a zero-based index: 1, a, A, i or I style.</summary>
        internal static string GetLabel(int index, TalmeVio.Model.Charting.JSCharting.FootnoteCollection.LabelStyles style)
        {
            // The label count starts at one, so index 0 gives "1", "A", "a", "I" or "i".
            int n = index + 1;
            switch (style)
            {
                case TalmeVio.Model.Charting.JSCharting.FootnoteCollection.LabelStyles.Letter: return ToLetters(n);
                case TalmeVio.Model.Charting.JSCharting.FootnoteCollection.LabelStyles.LetterLowerCase: return ToLetters(n).ToLowerInvariant();
                case TalmeVio.Model.Charting.JSCharting.FootnoteCollection.LabelStyles.Roman: return ToRoman(n);
                case TalmeVio.Model.Charting.JSCharting.FootnoteCollection.LabelStyles.RomanLowerCase: return ToRoman(n).ToLowerInvariant();
                default: return n.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string ToLetters(int n)
        {
            string s = "";
            // This counts in base 26 with no zero digit: 26 gives "Z" and 27 gives "AA". For 28,
            // (27 % 26) adds "B", n becomes 27 / 26 = 1, and that adds "A", giving "AB". An n of 0
            // or less gives an empty string.
            for (; n > 0; n = (n - 1) / 26)
                s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }

        private static string ToRoman(int n)
        {
            int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            string s = "";
            // Greedy subtraction over the value table: 14 takes X (leaving 4), then IV, giving
            // "XIV". An n of 0 or less yields "".
            for (int i = 0; i < values.Length; i++)
                for (; n >= values[i]; n -= values[i])
                    s += numerals[i];
            return s;
        }

        #endregion

        #region Axes and series

        internal virtual ChartAxis GetAxis(Axis axis, AxisTemplate template)
        {
            return new ChartAxis
            {
                enabled = template.Enabled,
                color = ToHtml(template.LineColor),
                min = axis.Minimum,
                max = axis.Maximum,
                crossing = template.CrossingAuto ? (double?)null : axis.Crossing,
                interval = axis.Interval,
                formatString = template.LabelStyle.FormatString,
                formatStringExcel = template.LabelStyle.FormatString,
                reverse = template.IsReversed,
                gridlines = template.MajorGrid.Enabled,
                ticklines = template.MajorTick.Enabled,
                labelEnabled = template.LabelStyle.Enabled,
                format = GetFormat(template.LabelStyle.Format),
                labelInterval = template.LabelStyle.Interval,
                labelStaggered = template.LabelStyle.IsStaggered,
                labelNextToAxis = template.LabelStyle.NextToAxis,
            };
        }

        internal MemberWithFormat[] GetTooltipMembers(MemberInfo[] members, CultureInfo culture)
        {
            return members?.Select(m => new MemberWithFormat { un = m.UniqueName, cap = m.Caption }).ToArray();
        }

        /// <summary>
        /// The series' y values; blanks become 0 for Zero handling and stay null (a gap) otherwise.
        /// </summary>
        internal double?[] GetBindableValues(IYSmallMultipleSeries yser, DisplayBlanksType blanks)
        {
            var values = yser?.YValues;
            if (values == null)
                return null;
            // With Zero handling, {1, null, 3} becomes {1, 0, 3}; with any other blanks setting,
            // the null stays and marks a gap.
            return blanks == DisplayBlanksType.Zero ? values.Select(v => (double?)(v ?? 0)).ToArray() : values.ToArray();
        }

        /// <summary>The animated series' y values, frame by frame, with blanks treated as for a single frame.</summary>
        internal double?[][] GetBindableValues(IAnimatedSeries animser, DisplayBlanksType blanks)
        {
            // Each frame is handled on its own. A null frame stays null, and a null series or
            // value list gives null for the whole result.
            return animser?.YValues?.Select(frame => frame == null ? null
                : blanks == DisplayBlanksType.Zero ? frame.Select(v => (double?)(v ?? 0)).ToArray() : frame.ToArray()).ToArray();
        }

        /// <summary>True when the chart script honours an array of the property per point for this chart type.</summary>
        protected virtual bool ChartJsSupportsPropPerPoint(SeriesChartType chartType, string propName)
        {
            switch (propName)
            {
                case "colors":
                case "borderColors":
                    // Line and spline series get no per-point fill or border colours; every other
                    // chart type does.
                    return chartType != SeriesChartType.Line && chartType != SeriesChartType.Spline;
                case "markerStyles":
                case "markerColors":
                case "markerBorderColors":
                case "markerSizes":
                    return true;
                // An unknown property name gets false, so no per-point array is sent for it.
                default:
                    return false;
            }
        }

        /// <summary>Sends per-point colours when some point differs from the series colour.</summary>
        internal void PopulatePointColours(TalmeVio.Model.Charting.Series s, Series ser)
        {
            // When every point matches the series colour, ser.colors is left untouched. Once any
            // point differs, the array lists every point in order, including the points that
            // match.
            if (s.Points.Any(p => p.Color != s.Color) && ChartJsSupportsPropPerPoint(s.ChartType, "colors"))
                ser.colors = s.Points.Select(p => ToHtml(p.Color)).ToArray();
        }

        /// <summary>Sends a per-point array for each appearance property that some point overrides.</summary>
        internal void PopulatePointOverrides(TalmeVio.Model.Charting.Series s, Series ser)
        {
            // Colours go through the same check as PopulatePointColours. Each property after that
            // follows the same rule: an array is sent only when some point differs and the chart
            // type accepts it.
            PopulatePointColours(s, ser);
            var t = s.ChartType;
            if (s.Points.Any(p => p.BorderColor != s.BorderColor) && ChartJsSupportsPropPerPoint(t, "borderColors"))
                ser.borderColors = s.Points.Select(p => ToHtml(p.BorderColor)).ToArray();
            if (s.Points.Any(p => p.MarkerStyle != s.MarkerStyle) && ChartJsSupportsPropPerPoint(t, "markerStyles"))
                ser.markerStyles = s.Points.Select(p => p.MarkerStyle.ToString()).ToArray();
            if (s.Points.Any(p => p.MarkerColor != s.MarkerColor) && ChartJsSupportsPropPerPoint(t, "markerColors"))
                ser.markerColors = s.Points.Select(p => ToHtml(p.MarkerColor)).ToArray();
            if (s.Points.Any(p => p.MarkerBorderColor != s.MarkerBorderColor) && ChartJsSupportsPropPerPoint(t, "markerBorderColors"))
                ser.markerBorderColors = s.Points.Select(p => ToHtml(p.MarkerBorderColor)).ToArray();
            if (s.Points.Any(p => p.MarkerSize != s.MarkerSize) && ChartJsSupportsPropPerPoint(t, "markerSizes"))
                ser.markerSizes = s.Points.Select(p => p.MarkerSize).ToArray();
        }

        #endregion
    }
}
