/*
 * Turns query-string parameters into a small GDI+ bitmap of a shape: a filled circle, ring,
 * square, horizontal or vertical bar, or pie. ConfigureFromQuery must run first; it parses colours
 * into OLE integers, using -1 for none, and numbers into the public fields. Render then picks a
 * drawing method from Type. Circle, ring and pie share RenderCircleImage, which sizes the bitmap
 * to leave room for the border and draws the contents before the outline. Non-positive sizes and
 * missing pie data give a 1x1 image.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using TalmeVio.Model;

namespace TalmeVio.View
{
    public class ShapeImageRenderer
    {
        public string Type; // r, c, s, pie, lh, lv or p
        /// <summary>
        /// OLE colour integer from GetColour, or -1 when no fill is to be drawn.
        /// </summary>
        public int Color;
        public int Size; // size of outline, square or circle
        /// <summary>
        /// 0 leaves the colour opaque, as FromOle returns it; any other value replaces its alpha
        /// channel, so 0 cannot request full transparency.
        /// </summary>
        public int Alpha;
        public int BorderColor;
        public int BorderWidth;
        public int BorderAlpha;
        /// <summary>
        /// Parallel lists read from cs and vs; colours cycle when there are fewer of them than
        /// values, and values are stored as absolute values.
        /// </summary>
        public int[] PieColors;
        public double[] PieValues;

        public Patterns Pattern;

        /// <summary>
        /// Fills the fields from query keys t, c, s, a, b, bw, ba and, for pies, cs and vs. A
        /// missing s gives Size 0, because Convert.ToInt32 maps a null string to 0, and that later
        /// yields the empty image. A missing bw gives a width of 1. Pie lists are pipe-separated
        /// and parsed with invariant culture, e.g. cs=255|65280 and vs=1|3.
        /// </summary>
        public void ConfigureFromQuery(NameValueCollection query)
        {
            Type = query["t"];
            Color =GetColour(query["c"]);
            Size = Convert.ToInt32(query["s"]);
            var alpha = query["a"];
            Alpha = string.IsNullOrEmpty(alpha) ? 0 : Convert.ToInt32(alpha);
            BorderColor = GetColour(query["b"]);
            var borderWidth = query["bw"];
            BorderWidth = string.IsNullOrEmpty(borderWidth) ? 1 : Convert.ToInt32(borderWidth);
            var borderAlpha = query["ba"];
            BorderAlpha = string.IsNullOrEmpty(borderAlpha) ? 0 : Convert.ToInt32(borderAlpha);
            if (Type == "pie")
            {
                var colours = query["cs"];
                var values = query["vs"];
                PieColors = colours.Split('|').Select(c => int.Parse(c, CultureInfo.InvariantCulture)).ToArray();
                PieValues = values.Split('|').Select(c => Math.Abs(double.Parse(c, CultureInfo.InvariantCulture))).ToArray();
            }
            else if (Type == "p")
            {
                // The number is cast straight to the enum, with no check that it names a defined
                // member.
                Pattern = (Patterns)int.Parse(query["p"], CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns an OLE colour (red + green*256 + blue*65536) or -1 for none; e.g. "#FF0000"
        /// gives 255. The rgb( and rgba( branches strip the wrapper and hand the inner text to
        /// FromHtml. Plain integers pass through as already-encoded OLE values, and other text that
        /// is not an integer becomes -1.
        /// </summary>
        private static int GetColour(string s)
        {
            if (string.IsNullOrEmpty(s))
                return -1;
            if (s.StartsWith("rgb("))
            {
                s = s.Substring(4, s.Length - 5);
                return ColorTranslator.ToOle(ColorTranslator.FromHtml(s));
            }
            if (s.StartsWith("rgba("))
            {
                s = s.Substring(5, s.Length - 6);
                return ColorTranslator.ToOle(ColorTranslator.FromHtml(s));
            }
            if (s.StartsWith("#"))
            {
                return ColorTranslator.ToOle(ColorTranslator.FromHtml(s));
            }
            if (int.TryParse(s, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var i))
                return i;
            return -1;
        }

        /// <summary>
        /// Dispatches on Type; any value other than the six handled here throws ArgumentException.
        /// </summary>
        public virtual Bitmap Render()
        {
            switch (Type)
            {
                // A ring is a circle with no fill, drawn in the fill colour as its border. This
                // overwrites Color and BorderColor, so after the call the fields no longer hold
                // the parsed values.
                case "r":
                    BorderColor = Color;
                    Color = -1;
                    return RenderCircle();
                case "c":
                    return RenderCircle();
                case "s":
                    return RenderSquare();
                case "lh":
                    return RenderLine(Directions.Horizontal);
                case "lv":
                    return RenderLine(Directions.Vertical);
                case "pie":
                    return RenderPie();
                default:
                    throw new ArgumentException();
            }
        }

        private Bitmap RenderSquare()
        {
            if (Size <= 0)
                return RenderEmptyImage();

            var bitmap = new Bitmap(Size, Size);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // DrawRectangle strokes one pixel beyond width and height, so a Size-1 rectangle
                // keeps a 1-pixel outline inside the Size×Size bitmap; e.g. Size 10 puts the
                // outline at pixels 0 and 9. The fill is drawn first so the border sits on top.
                var rect = new Rectangle(0, 0, Size - 1, Size - 1);
                if (Color != -1)
                {
                    var c = ColorTranslator.FromOle(Color);
                    if (Alpha != 0)
                        c = System.Drawing.Color.FromArgb(Alpha, c);
                    using (var brush = new SolidBrush(c))
                    {
                        graphics.FillRectangle(brush, rect);
                    }
                }
                if (BorderColor != -1)
                {
                    var c = ColorTranslator.FromOle(BorderColor);
                    if (BorderAlpha != 0)
                        c = System.Drawing.Color.FromArgb(BorderAlpha, c);
                    using (var pen = new Pen(c, BorderWidth))
                    {
                        graphics.DrawRectangle(pen, rect);
                    }
                }
            }

            return bitmap;
        }

        private Bitmap RenderLine(Directions dir)
        {
            // A line needs a colour, so Color -1 (none) returns the empty image; BorderWidth
            // serves as the line's thickness.
            if (Size <= 0 || BorderWidth <= 0 || Color <= -1)
                return RenderEmptyImage();

            // Size is the length along the direction and BorderWidth the thickness: lh with Size
            // 20 and bw 3 gives a 20×3 bitmap, and lv gives a 3×20 one.
            var x = dir == Directions.Horizontal ? Size : BorderWidth;
            var y = dir == Directions.Horizontal ? BorderWidth : Size;
            var bitmap = new Bitmap(x, y);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                var c = ColorTranslator.FromOle(Color);
                if (Alpha != 0)
                    c = System.Drawing.Color.FromArgb(Alpha, c);
                using (var brush = new SolidBrush(c))
                {
                    graphics.FillRectangle(brush, 0, 0, x, y);
                }
            }

            return bitmap;
        }

        private Bitmap RenderCircle()
        {
            return RenderCircleImage((g, rect) =>
            {
                if (Color != -1)
                {
                    var c = ColorTranslator.FromOle(Color);
                    if (Alpha != 0)
                        c = System.Drawing.Color.FromArgb(Alpha, c);
                    using (var brush = new SolidBrush(c))
                    {
                        g.FillEllipse(brush, rect);
                    }
                }
            });
        }

        private Bitmap RenderPie()
        {
            // Both lists are required, and a zero total returns early so the sweep calculation
            // never divides by zero.
            if (PieColors == null || PieValues == null)
                return RenderEmptyImage();

            var colors = PieColors;
            var values = PieValues;
            var total = values.Sum();
            if (total == 0)
                return RenderEmptyImage();

            return RenderCircleImage((g, rect) =>
            {
                // GDI+ measures angles clockwise from 3 o'clock, so -90 starts the first slice at
                // 12 o'clock.
                var start = -90f;
                for (var ix = 0; ix < values.Length; ix++)
                {
                    var value = values[ix];
                    // The modulo cycles the colours; with three colours the fourth value reuses
                    // the first.
                    var colour = colors[ix % colors.Length];
                    // Skipped entries do not advance start but still count in total, so their
                    // share stays unfilled at the end of the circle.
                    if (colour == -1 || value <= 0)
                        continue;

                    // Each slice's sweep is its share of 360 degrees: values 1|3 give 90 and then
                    // 270.
                    var sweep = (float)(value / total * 360d);

                    var c = ColorTranslator.FromOle(colour);
                    if (Alpha != 0)
                        c = System.Drawing.Color.FromArgb(Alpha, c);
                    using (var brush = new SolidBrush(c))
                    {
                        g.FillPie(brush, rect, start, sweep);
                    }

                    start += sweep;
                }
            });
        }

        /// <summary>
        /// Shared by circle, ring and pie; drawContents paints the fill into rect before the
        /// outline is drawn over it.
        /// </summary>
        private Bitmap RenderCircleImage(Action<Graphics, Rectangle> drawContents)
        {
            // The border is fully enclosed in the bitmap
            // We add the border width to the diameter of the fill area to make room for the border on each edge
            // The border is a circle not on the bounding rectangle, it spans half its width outside the rectangle
            if (Size <= 0)
                return RenderEmptyImage();

            // Widths under 2 get no extra room, since a 1-pixel pen on the Size-1 rectangle stays
            // inside. Example: Size 20 with bw 4 gives a 24×24 bitmap and a 19×19 rect at (2,2),
            // and the 4-pixel pen reaches 2 pixels either side of the ellipse.
            var border = (BorderColor == -1 || BorderWidth < 2) ? 0 : BorderWidth;
            var borderPadding = border / 2;
            var bitmap = new Bitmap(Size + border, Size + border);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                var rect = new Rectangle(borderPadding, borderPadding, Size - 1, Size - 1);
                // Anti-aliasing is set before drawContents, so the fill edges are smoothed as well
                // as the border.
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                drawContents(graphics, rect);

                if (BorderColor != -1)
                {
                    var c = ColorTranslator.FromOle(BorderColor);
                    if (BorderAlpha != 0)
                        c = System.Drawing.Color.FromArgb(BorderAlpha, c);
                    using (var pen = new Pen(c, BorderWidth))
                    {
                        graphics.DrawEllipse(pen, rect);
                    }
                }
            }

            return bitmap;
        }

        /// <summary>
        /// A 1x1 placeholder returned whenever there is nothing to draw, so callers still receive a
        /// bitmap.
        /// </summary>
        protected Bitmap RenderEmptyImage()
        {
            return new Bitmap(1, 1);
        }
    }
}
