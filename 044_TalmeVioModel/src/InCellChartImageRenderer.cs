/*
 * Turns the run-formatted text that InCellChartRenderer builds for each in-cell chart type into a
 * bitmap, and measures how large that bitmap has to be. Each public Generate method first gets an
 * InCellFormatterCollection from InCellChartRenderer. When fmtsOnly is set it returns null and
 * leaves only those formats; otherwise it sizes a canvas with a Get...Size helper and passes both
 * to DrawBitmap. The size helpers all end in GetImageSize, which measures a string of spaces or a
 * single glyph in the chart's font at a given dpi. Each Generate method passes that same dpi to
 * DrawBitmap, and fonts come from GetFont, which checks the shared LoadedFonts collection before
 * installed fonts.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Imaging;
using TalmeVio.Extensions;

namespace TalmeVio.Model
{
    /// <summary>
    /// The only state is the LoadedFonts property, and every method is static, so a font collection
    /// set there is seen by all callers.
    /// </summary>
    public static class InCellChartImageRenderer
    {
        /// <summary>
        /// Rotates the bitmap in place and returns the same instance. Angle counts degrees
        /// anticlockwise: 90 maps to RotateFlip's clockwise Rotate270 and 270 maps to Rotate90. Any
        /// other angle, including 0 and -90, leaves the bitmap as it is, and a null bitmap gives
        /// null.
        /// </summary>
        public static Bitmap RotateBitmap(Bitmap b, int Angle)
        {
            if (b == null)
            {
                return null;
            }

            switch (Angle)
            {
                case 90:
                    b.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    break;
                case 180:
                    b.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    break;
                case 270:
                    b.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    break;
            }
            return b;
        }

        /// <summary>
        /// Convenience overload that starts drawing one pixel down at (0,1), with anti-aliased text
        /// and the single-run grid fitting enabled; most Generate methods draw through it.
        /// </summary>
        private static Bitmap DrawBitmap(InCellFormatterCollection oRes, float fontSize, int defaultColour, int backColour, SizeF oSize, int[] ExcelColours, int nRes)
        {
            return DrawBitmap(oRes, fontSize, defaultColour, backColour, oSize, ExcelColours, nRes, new PointF(0, 1), true, true);
        }

        /// <summary>
        /// Draws the runs of oRes from left to right onto a new bitmap of oSize pixels at nRes dpi.
        /// Each run gets its own colour and, optionally, its own font, and the caller owns and
        /// disposes the returned bitmap. Runs are laid end to end, with x advancing by each run's
        /// measured width. The canvas size must therefore be measured at the same nRes, or the text
        /// is clipped or padded.
        /// </summary>
        private static Bitmap DrawBitmap(InCellFormatterCollection oRes, float fontSize, int defaultColour, int backColour, SizeF oSize, int[] ExcelColours, int nRes, PointF origin, bool blnAntiAlias, bool allowGridFit)
        {
            string strText;

            // A zero or negative size, or a collection with no text, yields a 1x1 bitmap filled
            // with the background colour, since the Bitmap constructor rejects a zero dimension.
            if (oSize.Width <= 0 || oSize.Height <= 0 || oRes.Value == null)
            {
                var b = new Bitmap(1, 1);
                using (var g = Graphics.FromImage(b))
                {
                    g.Clear(System.Drawing.ColorTranslator.FromOle(backColour));
                }
                return b;
            }

            // strText is a local copy; stripping apostrophes below leaves oRes.Value untouched.
            strText = oRes.Value;

            // TrimStart removes every leading apostrophe, not just one, and the run slices below
            // are taken from the stripped text; "'abc" becomes "abc".
            if (strText.StartsWith("'"))
                strText = strText.TrimStart('\'');

            if (oRes.Count == 0)
            {
                // Adding to oRes changes the caller's collection, so a formats value returned
                // alongside the bitmap also holds this run, or the tail run added below.
                oRes.Add(new InCellFormatter(1, strText.Length, defaultColour));
            }
            else
            {
                InCellFormatter last = oRes.Last();
                // A tail past the last run would otherwise never be drawn; it gets its own run in
                // the default colour. From is 1-based, so for a 10-character text whose last run
                // ends at character 7, the added run covers characters 8 to 10.
                if ((last.From - 1 + last.Length) < strText.Length)
                {
                    oRes.Add(new InCellFormatter((last.From + last.Length), strText.Length - last.From - last.Length + 1, defaultColour));
                }
            }

            // The base font is the collection's FontName at the requested point size. At nRes dpi
            // a point is nRes/72 pixels, so a 10 pt font at 200 dpi has an em size of about 27.8
            // pixels.
            using (Font FONT = GetFont(oRes.FontName, fontSize, FontStyle.Regular, GraphicsUnit.Point))
            {
                // The float size is truncated, so 42.9 x 18.6 gives a 42 x 18 canvas; several
                // callers round the height up with Math.Ceiling so the last fractional row is
                // kept.
                var b = new Bitmap((int)oSize.Width, (int)oSize.Height);
                // SetResolution makes the Graphics created from this bitmap scale point-sized
                // fonts by nRes rather than by the screen dpi.
                b.SetResolution(nRes, nRes);

                using (var f = new StringFormat(StringFormat.GenericTypographic))
                {
                    // MeasureTrailingSpaces keeps spaces in the measured width; the canvas sizes
                    // come from strings of spaces, so without it a run ending in spaces would not
                    // move x forward by its full width.
                    f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    f.Alignment = StringAlignment.Near;
                    f.LineAlignment = StringAlignment.Near;
                    using (var g = Graphics.FromImage(b))
                    {
                        // The whole canvas is filled with the background first, so any area the
                        // runs never reach keeps that colour.
                        g.Clear(System.Drawing.ColorTranslator.FromOle(backColour));
                        // topOffset starts at origin.Y, but the first run resets it to 1 or 0
                        // unless that run uses another font larger than the base font, in which
                        // case it keeps origin.Y.
                        float topOffset = origin.Y;
                        float left = origin.X;
                        // A 0-based index into strText marking where the next run's slice starts.
                        int currentTextLocation = 0;
                        // Runs are drawn in collection order, which has to match their order in
                        // the text, because each slice starts where the previous one stopped.
                        foreach (InCellFormatter f1 in oRes)
                        {
                            // A zero-length run is skipped entirely: it draws nothing and does not
                            // move the text index.
                            if (f1.Length > 0)
                            {
                                // From is 1-based, so the slice runs from currentTextLocation up
                                // to this run's end (From - 1 + Length); the next run resumes
                                // where this one stopped.
                                string substr = strText.Substring(currentTextLocation, f1.From - currentTextLocation + f1.Length - 1);
                                // Should now be aligned with the substring of the same length;
                                currentTextLocation += substr.Length;
                                // The hints are set again for each run. blnAntiAlias changes only
                                // the text hint, anti-aliased or one bit per pixel; smoothing is
                                // anti-aliased in both branches.
                                if (blnAntiAlias)
                                {
                                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                                }
                                else
                                {
                                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixel;
                                }
                                Font nFONT = null;

                                try
                                {
                                    // A run gets its own font only when it names a family other
                                    // than the base font's. A run with no font name or the same
                                    // family reuses the base font, and then its Bold flag has no
                                    // effect.
                                    if (!string.IsNullOrEmpty(f1.FontName) && FONT.FontFamily.Name != f1.FontName)
                                    {
                                        FontStyle thisfs = FontStyle.Regular;
                                        if (f1.Bold)
                                        {
                                            thisfs |= FontStyle.Bold;
                                        }
                                        // A run FontSize of -1 falls back to the base fontSize;
                                        // the font built here is disposed in the finally block
                                        // once the run is drawn.
                                        nFONT = GetFont(f1.FontName, (float)(f1.FontSize == -1 ? fontSize : f1.FontSize), thisfs, GraphicsUnit.Point);
                                        // A run font no larger than the base font is drawn at the
                                        // very top (y = 0), and a larger one keeps the previous
                                        // offset. A FontSize of -1 counts as smaller here, so it
                                        // also gets y = 0.
                                        if (f1.FontSize <= FONT.Size)
                                        {
                                            topOffset = 0;
                                        }
                                    }
                                    else
                                    {
                                        // Runs in the base font are drawn one pixel down.
                                        topOffset = 1;
                                    }
                                    // A run whose own font is the negative-space font is neither
                                    // measured nor drawn, so the next run starts at the same x,
                                    // though its characters are still consumed from the text. When
                                    // nFONT is null the comparison is against null, so base-font
                                    // runs are always drawn.
                                    if (nFONT?.FontFamily?.Name != InCellChartHelper.NegativeSpaceFontName)
                                    {
                                        // The width is measured from (0,0) with the same
                                        // typographic format used for drawing, so left advances by
                                        // exactly the width of what is drawn.
                                        SizeF s = g.MeasureString(substr, nFONT ?? FONT, new PointF(0, 0), f);
                                        // f1.Colour may be a direct colour or a palette code;
                                        // GetColourFromExcelColor resolves either through
                                        // ExcelColours.
                                        using (var sb = new SolidBrush(GetColourFromExcelColor(f1.Colour, ExcelColours)))
                                        {
                                            // A single run means one colour for the whole text.
                                            // When allowGridFit is set in that case, smoothing is
                                            // turned off and ClearType grid fitting replaces the
                                            // hint chosen above.
                                            if (oRes.Count == 1 & allowGridFit)
                                            {
                                                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                                                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                                            }

                                            g.DrawString(substr, (nFONT ?? FONT), sb, new PointF(left, topOffset), f);
                                        }
                                        // Adding each measured width lays the runs end to end;
                                        // runs measuring 30.4 and 12.1 pixels put a third run at
                                        // origin.X + 42.5.
                                        left += s.Width;
                                    }
                                }
                                finally
                                {
                                    // The per-run font is disposed after every run, even when
                                    // drawing throws; the base FONT lives for the whole loop.
                                    if (nFONT != null)
                                    {
                                        nFONT.Dispose();
                                        nFONT = null;
                                    }
                                }
                            }
                        }
                        // The bitmap is returned from inside the using blocks, which dispose the
                        // Graphics, StringFormat and Font but not the bitmap.
                        return b;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a colour code to a Color. -1 gives black, values up to 16777215 (the 24-bit range
        /// of an OLE colour) go through ColorTranslator.FromOle, and larger values select an entry
        /// of ExcelColours. For example, 16777217 picks ExcelColours[0] and 16777220 picks
        /// ExcelColours[3].
        /// </summary>
        public static Color GetColourFromExcelColor(int excelColour, int[] ExcelColours)
        {
            Color c = Color.Black;

            if (excelColour == -1)
            {
                c = Color.Black;
            }
            else if (excelColour <= 16777215)
            {
                // Negative values other than -1 also take this branch and are handed to FromOle as
                // they are.
                c = ColorTranslator.FromOle(excelColour);
            }
            else
            {
                // Codes start two above the 24-bit maximum, so 16777217 maps to index 0.
                int i = excelColour - 16777215 - 2;
                // An index outside ExcelColours leaves the colour at its initial black.
                if ((i < ExcelColours.Length) && (i > -1))
                {
                    c = ColorTranslator.FromOle(ExcelColours[i]);
                }
            }

            return c;
        }

        /// <summary>
        /// Optional private font collection shared by every call. When it is set, GetFont takes a
        /// family from it whenever a name matches, ignoring case, before trying installed fonts.
        /// </summary>
        public static System.Drawing.Text.PrivateFontCollection LoadedFonts { get; set; }

        /// <summary>
        /// Builds a Font from LoadedFonts when that collection holds a family whose name matches
        /// strFontName ignoring case, and otherwise by name from the system fonts. The caller owns
        /// and must dispose the result. The last parameter is the GraphicsUnit, and every call here
        /// uses Point.
        /// </summary>
        private static Font GetFont(string strFontName, float fontSize, FontStyle fontStyle = FontStyle.Regular, GraphicsUnit point = GraphicsUnit.Point)
        {
            if ((LoadedFonts == null) || !LoadedFonts.Families.Any(fam => fam.Name.ToLower() == strFontName.ToLower()))
            {
                return new Font(strFontName, fontSize, fontStyle, point);
            }
            else
            {
                return new Font(new FontFamily(strFontName, LoadedFonts), fontSize, fontStyle, point);
            }
        }

        /// <summary>
        /// Returns a size which is the size of the actual text used at a given font size and given resolution. This ignores leading and trailing space if there is any and is more accurate than MeasureString
        /// Thsi can be used to draw text to to pixel level accuracy
        /// </summary>
        /// <param name="text"></param>
        /// <param name="strFontName"></param>
        /// <param name="fontSize"></param>
        /// <param name="nRes"></param>
        /// <param name="bold"></param>
        /// <returns></returns>
        public static SizeF MeasureStringPrecise(string text, string strFontName, float fontSize, int nRes, bool bold = false, bool useMeasureString = false)
        {
            // Null or empty text measures as 0 x 0 without creating any GDI+ objects.
            if (string.IsNullOrEmpty(text))
            {
                return new SizeF(0, 0);
            }
            using (var format = new StringFormat(StringFormat.GenericTypographic))
            {
                // With the 1000 x 1000 layout rectangle below, NoWrap and NoClip keep the text on
                // one unclipped line, so the measured region covers all of it.
                format.FormatFlags |= StringFormatFlags.FitBlackBox //read details on msdn
                                     | StringFormatFlags.MeasureTrailingSpaces
                                     | StringFormatFlags.NoWrap
                                     | StringFormatFlags.NoClip; //needed for layout rectangle
                format.Alignment = StringAlignment.Near;
                format.LineAlignment = StringAlignment.Near;
                format.Trimming = StringTrimming.None;
                RectangleF rect = new RectangleF(0, 0, 1000, 1000);
                // One range spans the whole text, so MeasureCharacterRanges returns exactly one
                // region, read below as charRegions[0].
                CharacterRange[] ranges = { new CharacterRange(0, text.Length) };

                var fs = bold ? FontStyle.Bold : FontStyle.Regular;
                format.SetMeasurableCharacterRanges(ranges);

                // Hyphens are replaced only when the current AppDomain's friendly name contains
                // "excel-dna", ignoring case. Replacing one char with another keeps the length, so
                // the range set above still covers the whole text.
                if (AppDomain.CurrentDomain.FriendlyName.Contains("excel-dna", StringComparison.InvariantCultureIgnoreCase))
                {
                    text = FixStringForExcel(text, strFontName, fontSize);
                }

                // The 200 x 100 bitmap only supplies a Graphics at nRes dpi; NoClip and the 1000 x
                // 1000 layout keep its own size from limiting the measurement.
                using (Bitmap bmp = new Bitmap(200, 100))
                {
                    bmp.SetResolution(nRes, nRes);
                    using (var font = GetFont(strFontName, fontSize, fs))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                            // With useMeasureString the size comes from MeasureString with a
                            // maximum width of 100 and the typographic format. Otherwise it is the
                            // bounding box of the single measured character range.
                            if (useMeasureString)
                            {
                                SizeF sizeF = g.MeasureString(text, font, 100, format);
                                rect = new RectangleF(new PointF(0, 0), sizeF);
                            }
                            else
                            {
                                Region[] charRegions = null;
                                try
                                {
                                    charRegions = g.MeasureCharacterRanges(text, font, rect, format);
                                    // Only the width and height of these bounds are kept below, so
                                    // any offset of the glyphs from the origin is dropped.
                                    rect = charRegions[0].GetBounds(g);
                                }
                                finally
                                {
                                    // Each Region is a GDI+ object and is disposed here even if
                                    // GetBounds throws.
                                    if (charRegions != null)
                                    {
                                        foreach (Region r in charRegions)
                                        {
                                            r.Dispose();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                var s = new System.Drawing.SizeF(rect.Width, rect.Height);

                return s;
            }
        }


        /// <summary>
        /// Replaces every '-' in the text with a character chosen by font name, before measuring.
        /// Tahoma at any size but 11 gets ','; Tahoma at 11 and Courier New keep the text. Calibri
        /// and every other font get 't', and a name with the prefix tested below gets ' ' whatever
        /// the font. For example, "a-b" in an unlisted font becomes "atb".
        /// </summary>
        private static string FixStringForExcel(string text, string strFontName, float fontSize)
        {
            char? replacementChar = null;
            // The switch compares lower-cased names, so "Tahoma" and "TAHOMA" both match; the
            // prefix test below also ignores case.
            switch (strFontName.ToLower())
            {
                case "tahoma":
                    if (fontSize != 11)
                        replacementChar = ',';
                    break;
                case "courier new":
                    break;
                case "calibri":
                default:
                    replacementChar = 't';
                    break;
            }

            if (strFontName.StartsWith("TheSans B", StringComparison.InvariantCultureIgnoreCase))
                replacementChar = ' ';

            return replacementChar.HasValue ? text.Replace('-', replacementChar.Value) : text;
        }

        /// <summary>
        /// Measures strText in the given font at nRes dpi and pads the result for use as a
        /// DrawBitmap canvas. Width is rounded up and then one is added, so 41.3 becomes 43. Height
        /// gains 1 at 96 dpi and 2 at any other resolution. Every Get...Size helper ends here.
        /// </summary>
        public static SizeF GetImageSize(string strText, string strFontName, float fontSize, int nRes, bool bold = false)
        {
            using (var format = new StringFormat(StringFormat.GenericTypographic))
            {
                // MeasureTrailingSpaces matters most here, since most callers pass strings made
                // only of spaces, whose width would otherwise be left out.
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces
                                     | StringFormatFlags.FitBlackBox //read details on msdn
                                     | StringFormatFlags.NoClip
                                     | StringFormatFlags.NoWrap; //needed for layout rectangle
                format.Alignment = StringAlignment.Near;
                format.LineAlignment = StringAlignment.Near;
                format.Trimming = StringTrimming.None;
                using (var bmp = new Bitmap(200, 100))
                {
                    bmp.SetResolution(nRes, nRes);
                    FontStyle fs = FontStyle.Regular;
                    if (bold)
                    {
                        fs |= FontStyle.Bold;
                    }
                    using (var font = GetFont(strFontName, fontSize, fs))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                            // Measured from (0,0) with no layout width, so the whole string is
                            // measured on one line.
                            SizeF s = g.MeasureString(strText, font, new PointF(0, 0), format);
                            s.Height += (nRes != 96 ? 2f : 1f);  // Fudge but required else we don't get a big enough space for the text.
                            s.Width = (float)Math.Ceiling(s.Width);
                            s.Width = s.Width + 1;
                            return s;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Line-chart size at 96 dpi. Below 11 pt, the measured width is replaced by 3.176 per
        /// character of the same count: 5 values at ScaleFactor 2 give 5 + 4 x 1 = 9 characters and
        /// a width of 28.584. The height stays as measured, and ScaleFactor is truncated, so 2.9
        /// acts as 2.
        /// </summary>
        public static SizeF GetLineSize(float fontSize, int ValueCount, float ScaleFactor)
        {
            SizeF szF = GetLineSize(fontSize, ValueCount, ScaleFactor, 96);
            if (fontSize < 11)
                szF.Width = (float)(((ValueCount + (ValueCount - 1) * ((int)ScaleFactor - 1))) * 3.176);
            return szF;
        }

        /// <summary>
        /// Uses one space per value plus ScaleFactor - 1 extra spaces in each of the ValueCount - 1
        /// gaps, so 5 values at ScaleFactor 3 give 5 + 4 x 2 = 13 spaces in the line font. With
        /// zero values and ScaleFactor above 1 the count is negative, and new string throws.
        /// </summary>
        private static SizeF GetLineSize(float fontSize, int ValueCount, float ScaleFactor, int nRes)
        {
            return GetImageSize(new string(' ', ValueCount + (ValueCount - 1) * ((int)ScaleFactor - 1)), InCellChartHelper.LineFontName, fontSize, nRes);
        }

        /// <summary>
        /// Screen-resolution overload, measured at 96 dpi.
        /// </summary>
        public static SizeF GetAxisSize(float fontSize, int length)
        {
            return GetAxisSize(fontSize, length, 96);
        }

        /// <summary>
        /// An axis is measured exactly like a bullet: length spaces in the bar font at nRes dpi.
        /// </summary>
        public static SizeF GetAxisSize(float fontSize, int length, int nRes)
        {
            return GetBulletSize(fontSize, length, nRes);
        }

        public static SizeF GetBulletSize(float fontSize, int length)
        {
            return GetBulletSize(fontSize, length, 96);
        }

        /// <summary>
        /// A lolliplot canvas is a bullet-length bar plus the width of one space in the lolliplot
        /// font, added on the right; the height stays that of the bar font.
        /// </summary>
        public static SizeF GetLolliplotSize(float fontSize, int length, int nRes)
        {
            var ori = GetBulletSize(fontSize, length, nRes);
            var lolli = GetImageSize(" ", InCellChartHelper.LolliPlotFontName, fontSize, nRes);
            ori.Width += lolli.Width;
            return ori;
        }

        public static SizeF GetLolliplotSize(float fontSize, int length)
        {
            return GetLolliplotSize(fontSize, length, 96);
        }
        /// <summary>
        /// Shared by the bullet, bar and axis sizes: one space per unit of length in the bar font.
        /// </summary>
        private static SizeF GetBulletSize(float fontSize, int length, int nRes)
        {
            return GetImageSize(new string(' ', length), InCellChartHelper.BarFontName, fontSize, nRes);
        }

        public static SizeF GetIconSize(float fontSize)
        {
            return GetIconSize(fontSize, 96);
        }

        public static SizeF GetIconSize(float fontSize, int nRes)
        {
            // The icon canvas fits the single glyph "C" in the icon font.
            return GetImageSize("C", InCellChartHelper.IconFontName, fontSize, nRes);
        }

        public static SizeF GetPieSize(float fontSize)
        {
            return GetPieSize(fontSize, 96);
        }

        public static SizeF GetPieSize(float fontSize, int nRes)
        {
            // A pie takes the width of one space in the pie font.
            return GetImageSize(" ", InCellChartHelper.PieFontName, fontSize, nRes);
        }

        public static SizeF GetColumnsSize(float fontSize, int ValueCount, int columnWidth)
        {
            return GetColumnsSize(fontSize, ValueCount, columnWidth, 96);
        }

        /// <summary>
        /// Width is ValueCount x (columnWidth + 1) spaces in the column font: two per value plus
        /// columnWidth - 1 more per value. For example, 4 values at columnWidth 3 give 8 + 8 = 16
        /// spaces. A columnWidth of zero or less counts as 1, giving two spaces per value.
        /// </summary>
        public static SizeF GetColumnsSize(float fontSize, int ValueCount, int columnWidth, int nRes)
        {
            if (columnWidth <= 0)
                columnWidth = 1;

            return GetImageSize(new string(' ', ValueCount * 2) + new string(' ', ValueCount * (columnWidth - 1)), InCellChartHelper.ColumnFontName, fontSize, nRes);
        }

        public static SizeF GetBarSize(float fontSize, int Length)
        {
            return GetBarSize(fontSize, Length, 96);
        }

        public static SizeF GetBarSize(float fontSize, int Length, int nRes)
        {
            // Bars share the bullet measurement.
            return GetBulletSize(fontSize, Length, nRes);
        }

        public static SizeF GetDotSize(float fontSize, int Length)
        {
            return GetDotSize(fontSize, Length, 96);
        }

        public static SizeF GetDotSize(float fontSize, int Length, int nRes)
        {
            // One space per unit of Length in the dot-plot font.
            return GetImageSize(new string(' ', Length), InCellChartHelper.DotPlotFontName, fontSize, nRes);
        }

        /// <summary>
        /// Builds horizon formats, then draws them at 200 dpi on a canvas sized like a line chart
        /// with the same value count and ScaleFactor. Colours[0] colours any text the runs do not
        /// cover. The formats are still returned when fmtsOnly makes the bitmap null.
        /// </summary>
        public static Bitmap GenerateHorizonBitmap(double?[] ArgVals, float fontSize, int[] Colours, int[] ColourNegs, int ScaleFactor, double? MinVal, double? MaxVal, InCellMissingValueType missingValueHandling, int[] ExcelColours, int backColour, bool blnFlipped, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GenerateHorizon(ArgVals, Colours, ColourNegs, ScaleFactor, MinVal, MaxVal, missingValueHandling, blnFlipped);

            if (fmtsOnly)
                return null;

            // The canvas is measured and drawn at the same 200 dpi; different values here would
            // clip or pad the drawing.
            return DrawBitmap(formats, fontSize, Colours[0], backColour, GetLineSize(fontSize, ArgVals.Length, ScaleFactor, 200), ExcelColours, 200);
        }

        public static Bitmap GenerateLineBitmap(double?[] ArgVals, float fontSize, int colourLine, InCellLineType lineType, int scaleFactor, double? localMinValue, double? localMaxValue, InCellMissingValueType missingValueHandling, int[] ExcelColours, int backColour, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            // Plain line overload. It passes -1 for every colour it does not take, zero for the
            // period length and deviation factor, Custom band types, the Average reference type,
            // no band and null arrays, then draws as the full overload does.
            return GenerateLineBitmap(ArgVals, fontSize, colourLine, -1, -1, 0, lineType, scaleFactor, -1, -1, -1, -1, -1, InCellNormalBandType.Custom, InCellNormalBandType.Custom, null, null, 0, -1, InCellRefLineType.Average, null, localMinValue, localMaxValue, -1, missingValueHandling, ExcelColours, backColour, -1, InCellBandType.None, null, null, null, fmtsOnly, out formats);
        }

        /// <summary>
        /// Every option goes to InCellChartRenderer.GenerateLine. Only fontSize, colourLine as the
        /// default colour, backColour, ExcelColours, the value count and scaleFactor affect the
        /// drawing here.
        /// </summary>
        public static Bitmap GenerateLineBitmap(double?[] ArgVals, float fontSize, int colourLine, int colourPoint, int colourPeriod, int periodLength, InCellLineType lineType, int scaleFactor, int colourOpen, int colourClose, int colourLow, int colourHigh, int colourNormalBand, InCellNormalBandType lowerBandType, InCellNormalBandType upperBandType, double[] lower, double[] upper, double standardDeviationFactor, int colourReference, InCellRefLineType referenceLineType, double?[] refval, double? localMinValue, double? localMaxValue, int colourArea, InCellMissingValueType missingValueHandling, int[] ExcelColours, int backColour, int colourNegPoint, InCellBandType bandType, double?[] bandValues, int[] bandColours, double[] percentiles, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GenerateLine(ArgVals, colourLine, colourPoint, colourPeriod, periodLength, lineType, scaleFactor, colourOpen, colourClose, colourLow, colourHigh, colourNormalBand, lowerBandType, upperBandType, lower, upper, standardDeviationFactor, colourReference, referenceLineType, refval, localMinValue, localMaxValue, colourArea, missingValueHandling, colourNegPoint, bandType, bandValues, bandColours, percentiles);

            if (fmtsOnly)
                return null;

            return DrawBitmap(formats, fontSize, colourLine, backColour, GetLineSize(fontSize, ArgVals.Length, scaleFactor, 200), ExcelColours, 200);
        }

        /// <summary>
        /// Fits a chart to a pixel size by choosing a font size and scale factor with
        /// CalcFontSizeForOutputSize, then draws through the font-size overload. The bitmap's
        /// dimensions then come from that font and factor.
        /// </summary>
        public static Bitmap GenerateLineBitmap(double?[] ArgVals, Size size, int colourLine, int colourPoint, int colourPeriod, int periodLength, InCellLineType lineType, int scaleFactor, int colourOpen, int colourClose, int colourLow, int colourHigh, int colourNormalBand, InCellNormalBandType lowerBandType, InCellNormalBandType upperBandType, double[] lower, double[] upper, double standardDeviationFactor, int colourReference, InCellRefLineType referenceLineType, double?[] refval, double? localMinValue, double? localMaxValue, int colourArea, InCellMissingValueType missingValueHandling, int[] ExcelColours, int backColour, int colourNegPoint, InCellBandType bandType, double?[] bandValues, int[] bandColours, double[] percentiles, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            int nLocalScaleFactor;
            float nFontSize;
            size = CalcFontSizeForOutputSize(ArgVals, size, InCellChartHelper.LineFontName, out nFontSize, out nLocalScaleFactor);

            return GenerateLineBitmap(ArgVals, nFontSize, colourLine, colourPoint, colourPeriod, periodLength, lineType, nLocalScaleFactor, colourOpen, colourClose, colourLow, colourHigh, colourNormalBand, lowerBandType, upperBandType, lower, upper, standardDeviationFactor, colourReference, referenceLineType, refval, localMinValue, localMaxValue, colourArea, missingValueHandling, ExcelColours, backColour, colourNegPoint, bandType, bandValues, bandColours, percentiles, fmtsOnly, out formats);
        }

        /// <summary>
        /// Searches for a font size, then a scale factor, that fill targetsize at 96 dpi. The font
        /// starts at 8 pt and grows by 1 until one space measures at least the target height,
        /// stopping at 72; whole-number steps from 8 are exact in float, so the equality test is
        /// met. The target size is returned unchanged.
        /// </summary>
        private static Size CalcFontSizeForOutputSize(double?[] ArgVals, Size targetsize, string strFontName, out float nFontSize, out int nLocalScaleFactor)
        {
            nFontSize = 8.0f;
            while (GetImageSize(" ", strFontName, nFontSize, 96).Height < targetsize.Height)
            {
                nFontSize += 1;
                if (nFontSize == 72)
                    break;
            }

            nLocalScaleFactor = 1;
            // The width test counts ArgVals.Length x factor spaces: for 10 values it measures 10,
            // 20, 30 and so on until the width reaches the target, stopping at factor 100.
            while (GetImageSize(new string(' ', (int)ArgVals.Length * nLocalScaleFactor), strFontName, nFontSize, 96).Width < targetsize.Width)
            {
                nLocalScaleFactor++;
                if (nLocalScaleFactor == 100)
                    break;
            }

            return targetsize;
        }

        /// <summary>
        /// min and max are passed by reference to GenerateAxis, so anything it stores in them
        /// reaches the caller, even when fmtsOnly returns no bitmap. Drawing starts at (0,0)
        /// instead of one pixel down, with single-run grid fitting off.
        /// </summary>
        public static Bitmap GenerateAxisBitmap(float fontSize, int Colour, ref double min, ref double max, double units, int length, InCellAxisLabelStyle tickmarkLabelStyle, bool autoRoundMinMax, bool autoUnits, int numberTickmarks, string numberFormatTickmarkLabel, int[] ExcelColours, int backColour, System.Globalization.CultureInfo currentCulture, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GenerateAxis(Colour, ref min, ref max, units, length, tickmarkLabelStyle, autoRoundMinMax, autoUnits, numberTickmarks, numberFormatTickmarkLabel, currentCulture, null, 10f);

            if (fmtsOnly)
                return null;

            return DrawBitmap(formats, fontSize, Colour, backColour, GetAxisSize(fontSize, length, 200), ExcelColours, 200, new PointF(0, 0), true, false);
        }

        /// <summary>
        /// The bullet canvas is width spaces in the bar font at 200 dpi, and colours[0] colours any
        /// text not covered by a run.
        /// </summary>
        public static Bitmap GenerateBulletBitmap(double? val, float fontSize, int colourPerformance, double[] qualRange, int[] colours, InCellBulletType bulletGraphType, int width, int colourReference, double refVal, int colourProjection, double projVal, int colourReference2, double ref2, double revrng, int[] ExcelColours, int backColour, System.Globalization.CultureInfo currentCulture, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GenerateBullet(val, colourPerformance, qualRange, colours, bulletGraphType, width, colourReference, refVal, colourProjection, projVal, colourReference2, ref2, revrng, currentCulture);
            if (fmtsOnly)
                return null;

            return DrawBitmap(formats, fontSize, colours[0], backColour, GetBulletSize(fontSize, width, 200), ExcelColours, 200);
        }

        /// <summary>
        /// Pie formats are drawn on a one-space pie canvas, with colours[0] as the default colour.
        /// </summary>
        public static Bitmap GeneratePieBitmap(double?[] vals, float fontSize, int[] colours, int[] ExcelColours, int backColour, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GeneratePie(vals, colours);
            if (fmtsOnly)
                return null;

            return DrawBitmap(formats, fontSize, colours[0], backColour, GetPieSize(fontSize, 200), ExcelColours, 200);
        }

        /// <summary>
        /// Icon formats are drawn on a canvas sized for one icon glyph, with colours[0] as the
        /// default colour.
        /// </summary>
        public static Bitmap GenerateIconBitmap(double? value, float fontSize, string shapes, string operatorSet, int rangeCount, double[] boundries, int[] colours, int order, int[] ExcelColours, int backColour, double? colourValue, int colourCount, string colourOperatorSet, double[] colourBoundries, int colourOrder, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GenerateIcons(value, shapes, operatorSet, rangeCount, boundries, colours, order, colourValue, colourCount, colourOperatorSet
                , colourBoundries, colourOrder);
            if (fmtsOnly)
                return null;

            return DrawBitmap(formats, fontSize, colours[0], backColour, GetIconSize(fontSize, 200), ExcelColours, 200);
        }

        /// <summary>
        /// Sizes the canvas for the largest bar rather than for these values, so every cell drawn
        /// with the same localMaxValue gets the same width. Without a max it falls back to
        /// GenerateBarBitmap with index 0 and no shared state.
        /// </summary>
        public static Bitmap GenerateFixedSizeBarBitmap(double?[] argvals, float fontSize, bool IsStacked, int length, int[] colors, InCellBarLabelType dataLabelAlignment, int colourDataLabel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool showZeroBars, double? localMinValue, double? localMaxValue, int[] ExcelColours, int backColour, System.Globalization.CultureInfo currentCulture, bool fmtsOnly, out InCellFormatterCollection formats, InCellInLineAxisType inlineAxisType)
        {
            if (!localMaxValue.HasValue)
            {
                return GenerateBarBitmap(argvals, fontSize, IsStacked, length, colors, dataLabelAlignment, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, showZeroBars, localMinValue, localMaxValue, ExcelColours, backColour, currentCulture, 0, null, fmtsOnly, out formats, inlineAxisType);
            }

            formats = InCellChartRenderer.GenerateBar(argvals, IsStacked, length, colors, dataLabelAlignment, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, showZeroBars, localMinValue, localMaxValue, currentCulture, 0, null, inlineAxisType);
            if (fmtsOnly)
                return null;

            // A bar for the single value localMaxValue, with no label and no inline axis, built
            // only so its text can measure the canvas.
            InCellFormatterCollection formatsForBar = InCellChartRenderer.GenerateBar(new double?[] { localMaxValue }, IsStacked, length, colors, InCellBarLabelType.None, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, showZeroBars, localMinValue, localMaxValue, currentCulture, 0, null, InCellInLineAxisType.None);
            var strText = formatsForBar.Value;

            // The same leading-apostrophe strip as in DrawBitmap, so the measured text matches the
            // drawn text.
            if (strText.StartsWith("'"))
                strText = strText.TrimStart('\'');

            SizeF size = GetImageSize(strText, formatsForBar.FontName, fontSize, 200);

            // Label room is added only when a label alignment, font name and number format are all
            // given. It is one space plus the formatted max, measured in the label font at 200
            // dpi.
            if (dataLabelAlignment != InCellBarLabelType.None && !string.IsNullOrEmpty(dataLabelFontName) && !string.IsNullOrEmpty(dataLabelNumberFormat))
            {
                string labelVal = InCellChartRenderer.FormatNumber(localMaxValue.Value, dataLabelNumberFormat, currentCulture);
                size.Width += GetImageSize(" " + labelVal, dataLabelFontName, dataLabelFontSize, 200).Width;
            }

            return DrawBitmap(formats, fontSize, colors[0], backColour, size, ExcelColours, 200);
        }

        /// <summary>
        /// Canvas width is the bar's own text measured without labels or inline axis, plus label
        /// room. That room is one space plus the formatted sum of argvals in the label font. index
        /// and state go to GenerateBar for both format sets.
        /// </summary>
        public static Bitmap GenerateBarBitmap(double?[] argvals, float fontSize, bool IsStacked, int length, int[] colors, InCellBarLabelType dataLabelAlignment, int colourDataLabel, string dataLabelNumberFormat, string dataLabelFontName, float dataLabelFontSize, bool showZeroBars, double? localMinValue, double? localMaxValue, int[] ExcelColours, int backColour, System.Globalization.CultureInfo currentCulture, int index, SharedStateResults state, bool fmtsOnly, out InCellFormatterCollection formats, InCellInLineAxisType inlineAxisType)
        {
            formats = InCellChartRenderer.GenerateBar(argvals, IsStacked, length, colors, dataLabelAlignment, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, showZeroBars, localMinValue, localMaxValue, currentCulture, index, state, inlineAxisType);
            if (fmtsOnly)
                return null;

            InCellFormatterCollection formatsForBar = InCellChartRenderer.GenerateBar(argvals, IsStacked, length, colors, InCellBarLabelType.None, colourDataLabel, dataLabelNumberFormat, dataLabelFontName, dataLabelFontSize, showZeroBars, localMinValue, localMaxValue, currentCulture, index, state, InCellInLineAxisType.None);
            var strText = formatsForBar.Value;

            if (strText.StartsWith("'"))
                strText = strText.TrimStart('\'');

            SizeF size = GetImageSize(strText, formatsForBar.FontName, fontSize, 200);

            if (dataLabelAlignment != InCellBarLabelType.None && !string.IsNullOrEmpty(dataLabelFontName) && !string.IsNullOrEmpty(dataLabelNumberFormat))
            {
                string labelVal = InCellChartRenderer.FormatNumber(InCellChartHelper.Sum(argvals), dataLabelNumberFormat, currentCulture);
                size.Width += GetImageSize(" " + labelVal, dataLabelFontName, dataLabelFontSize, 200).Width;

                // With left padding in state and a positive entry for this index, 2.1 times that
                // entry is added, so a padding of 10 widens the canvas by 21; index must be a
                // valid position in LabelLeftPadding.
                if (state?.HasLeftPadding == true )
                {
                    if (state.LabelLeftPadding[index] > 0)
                        size.Width += (float)(state.LabelLeftPadding[index] * 2.1); //add space
                }
            }
            return DrawBitmap(formats, fontSize, colors[0], backColour, size, ExcelColours, 200);
        }

        /// <summary>
        /// Fills a plain rectangle instead of drawing font runs. A null value gives a 1x1 bitmap
        /// without the background fill. Width is length x fontSize x 1.554 and height fontSize x
        /// 2.858, truncated, so length 10 at 10 pt gives 155 x 28.
        /// </summary>
        private static Bitmap GenerateSimpleBarBitmap(double? value, float fontSize, int length, bool showZeroBars, int color, double? localMinValue, double? localMaxValue, int[] excelColours, int backColour)
        {
            if (!value.HasValue)
            {
                return new Bitmap(1, 1);
            }
            double fValue = value.Value;

            double max = localMaxValue.HasValue ? localMaxValue.Value : 1;
            double min = localMinValue.HasValue ? localMinValue.Value : 0;
            // range is max - min but never below 1, with max defaulting to 1 and min to 0; the bar
            // then covers width x value / range from the left, so 0.5 with no limits fills half.
            double range = Math.Max(1, max - min);
            double width = length * fontSize * 1.554;
            double height = fontSize * 2.858;

            Bitmap oRet = new Bitmap((int)width, (int)height);

            using (var g = Graphics.FromImage(oRet))
            {
                g.Clear(System.Drawing.ColorTranslator.FromOle(backColour));
                var barLength = width * (fValue / range);

                using (var sb = new SolidBrush(GetColourFromExcelColor(color, excelColours)))
                {
                    g.FillRectangle(sb, new System.Drawing.RectangleF(0, 0, (float)barLength, oRet.Height));
                }
            }

            return oRet;
        }

        /// <summary>
        /// Columns formats are drawn on a canvas of Vals.Length x (ColumnWidth + 1) spaces in the
        /// column font at 200 dpi, with Colour as the default colour.
        /// </summary>
        public static Bitmap GenerateColumnsBitmap(double?[] Vals, float fontSize, int Colour, int ColourNegative, int ColourOpen, int ColourClose, int ColourHigh, int ColourLow, int ColourRef, int ColourPeriod, int ColourNegativePeriod, int PeriodLength, double? argMax, double? argMin, InCellRefLineType RefLineType, double?[] RefVals, int[] ExcelColours, int backColour, int ColumnWidth, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GenerateColumns(Vals, Colour, ColourNegative, ColourOpen, ColourClose, ColourHigh
                                , ColourLow, ColourRef, ColourPeriod, ColourNegativePeriod, PeriodLength, argMax, argMin, RefLineType
                                , RefVals, ColumnWidth);

            if (fmtsOnly)
                return null;

            return DrawBitmap(formats, fontSize, Colour, backColour, GetColumnsSize(fontSize, Vals.Length, ColumnWidth, 200), ExcelColours, 200);
        }

        /// <summary>
        /// Picks the font size for the target height with CalcFontSizeForOutputSize and draws
        /// through the font-size overload with columWidth as given.
        /// </summary>
        public static Bitmap GenerateColumnsBitmap(double?[] Vals, Size size, int Colour, int ColourNegative, int ColourOpen, int ColourClose, int ColourHigh, int ColourLow, int ColourRef, int ColourPeriod, int ColourNegativePeriod, int PeriodLength, double? argMax, double? argMin, InCellRefLineType RefLineType, double?[] RefVals, int[] ExcelColours, int backColour, int columWidth, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            int nLocalScaleFactor;
            float nFontSize;
            size = CalcFontSizeForOutputSize(Vals, size, InCellChartHelper.ColumnFontName, out nFontSize, out nLocalScaleFactor);

            return GenerateColumnsBitmap(Vals, nFontSize, Colour, ColourNegative, ColourOpen, ColourClose, ColourHigh
                                , ColourLow, ColourRef, ColourPeriod, ColourNegativePeriod, PeriodLength, argMax, argMin, RefLineType
                                , RefVals, ExcelColours, backColour, columWidth, fmtsOnly, out formats);
        }

        /// <summary>
        /// Win/lose marks are sized like columns of width 1, two spaces per value, and ColourDraw
        /// colours any text not covered by a run.
        /// </summary>
        public static Bitmap GenerateWinLoseBitmap(double[] vals, float fontSize, int ColourWin, int ColourLose, int ColourDraw, int[] ExcelColours, int backColour, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GenerateWinLose(vals, ColourWin, ColourLose, ColourDraw);

            if (fmtsOnly)
                return null;

            return DrawBitmap(formats, fontSize, ColourDraw, backColour, GetColumnsSize(fontSize, vals.Length, 1, 200), ExcelColours, 200);
        }

        public static Bitmap GenerateWinLoseBitmap(double[] vals, Size size, int ColourWin, int ColourLose, int ColourDraw, int[] ExcelColours, int backColour, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            int nLocalScaleFactor;
            float nFontSize;
            // vals is converted to nullable to reuse CalcFontSizeForOutputSize, which supplies the
            // font size passed on.
            size = CalcFontSizeForOutputSize(InCellChartRenderer.NonNullableToNullable(vals), size, InCellChartHelper.ColumnFontName, out nFontSize, out nLocalScaleFactor);

            return GenerateWinLoseBitmap(vals, nFontSize, ColourWin, ColourLose, ColourDraw, ExcelColours, backColour, fmtsOnly, out formats);
        }

        /// <summary>
        /// Dot-plot canvas: Length spaces in the dot-plot font at 200 dpi.
        /// </summary>
        public static Bitmap GenerateDotBitmap(double?[] values, float fontSize, int plotType, int stackType, int stackValueType, double?[] stackvalues, int length, int[] colours, double? min, double? max, double? ymin, double? ymax, int[] ExcelColours, int backColour, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GenerateDotPlot(values, plotType, stackType, stackValueType, stackvalues, length, colours, min, max, ymin, ymax);
            if (fmtsOnly)
                return null;

            var size = GetDotSize(fontSize, length, 200);
            // The height is rounded up because DrawBitmap truncates the size to whole pixels; 20.3
            // becomes 21, so the last partial row is kept.
            size.Height = (float)Math.Ceiling(size.Height);
            return DrawBitmap(formats, fontSize, colours[0], backColour, size, ExcelColours, 200);
        }

        /// <summary>
        /// The default colour is the first entry of ExcelColours, and the canvas fits one icon
        /// glyph.
        /// </summary>
        public static Bitmap GenerateHeatmapBitmap(double? val, float fontSize, string icon, double? startColVal, double? endColVal, double? midColVal, double? stepCount, double? min, double? max, int[] ExcelColours, int backColour, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GenerateHeatMap(val, icon, startColVal, endColVal, midColVal, stepCount, min, max);
            if (fmtsOnly)
                return null;

            return DrawBitmap(formats, fontSize, ExcelColours[0], backColour, GetIconSize(fontSize, 200), ExcelColours, 200);
        }

        /// <summary>
        /// Compare charts are measured and drawn at 192 dpi rather than 200, sized like a bar of
        /// length spaces; backColour also goes into the format generation.
        /// </summary>
        public static Bitmap GenerateCompareBitmap(double val, float fontSize, int ColourVal1, int ColourVal2, int ColourNegVal1, int ColourNegVal2, int length, double min, double max, double? compareval, double? spliceAt, double? spliceLength, InCellChartRenderer.CompareChartType type, int[] ExcelColours, int backColour, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GenerateCompareChart(val, ColourVal1, ColourVal2, ColourNegVal1, ColourNegVal2, length, min, max, compareval, spliceAt, spliceLength, type, backColour);
            if (fmtsOnly)
                return null;

            var size = GetBarSize(fontSize, length, 192);
            size.Height = (float)Math.Ceiling(size.Height);
            return DrawBitmap(formats, fontSize, ColourVal1, backColour, size, ExcelColours, 192);
        }

        /// <summary>
        /// When fmtsOnly is set, a second format set built with forWeb false is stored in
        /// formats.InlineFormats before returning null, so the caller gets both. Otherwise the
        /// canvas is a bullet-length bar plus one lolliplot glyph, with the height rounded up.
        /// </summary>
        public static Bitmap GenerateLolliplotBitmap(double? val, float fontSize, int ColourBar, int ColourPop, int ColourNegBar, int ColourNegPop, int length, double min, double max, double? refval, int ColourRef, int[] ExcelColours, int backColour, bool blnSquare, bool fmtsOnly, out InCellFormatterCollection formats, InCellBarLabelType dataLabelAlignment, int datalabelcolor, string formatstring, string oFontName, float fontsize, System.Globalization.CultureInfo currentCulture, int index = 0, SharedStateResults state = null, bool reverseFormatting = false, InCellInLineAxisType inlineaxistype = InCellInLineAxisType.None, bool forWeb = false)
        {

            formats = InCellChartRenderer.GenerateLolliPlot(val, ColourBar, ColourPop, ColourNegBar, ColourNegPop, length, min, max, refval, ColourRef, blnSquare, dataLabelAlignment, datalabelcolor, formatstring, oFontName, fontsize, currentCulture, index, state, reverseFormatting, inlineaxistype, forWeb);
            if (fmtsOnly)
            {
                formats.InlineFormats = InCellChartRenderer.GenerateLolliPlot(val, ColourBar, ColourPop, ColourNegBar, ColourNegPop, length, min, max, refval, ColourRef, blnSquare, dataLabelAlignment, datalabelcolor, formatstring, oFontName, fontsize, currentCulture, index, state, reverseFormatting, inlineaxistype, false);
                return null;
            }

            var size = GetLolliplotSize(fontSize, length, 200);
            size.Height = (float)Math.Ceiling(size.Height);

            //Workaround for datalabel alignment:
            if (dataLabelAlignment != InCellBarLabelType.None && !string.IsNullOrEmpty(oFontName) && !string.IsNullOrEmpty(formatstring))
            {
                string labelVal = InCellChartRenderer.FormatNumber(val, formatstring, currentCulture);
                size.Width += GetImageSize(" " + labelVal, oFontName, fontsize, 200).Width;

                if (state?.HasLeftPadding == true)
                {
                    if (state.LabelLeftPadding[index] > 0)
                        size.Width += (float)(state.LabelLeftPadding[index] * 2.1); //add space
                }
            }
            var bipmapWithLabel = DrawBitmap(formats, fontSize, ColourBar, backColour, size, ExcelColours, 200);
            return bipmapWithLabel;
        }

        /// <summary>
        /// The main formats are built with the final flag true. With fmtsOnly, two more sets are
        /// attached, both with the flag false. InlineFormats keeps the label alignment, and
        /// InlineFormatsNoNegativeFont forces any alignment other than None to Outside.
        /// </summary>
        public static Bitmap GenerateWaterfallBitmap(double?[] values, BusinessChart.PointTypes pointType, float fontSize, int length, int colourPos, int colourNeg, int colourPosTotal, int colourNegTotal, InCellBarLabelType dataLabelAlignment, int datalabelcolor, string labelformatstring, string labelFontName, float labelfontsize, double min, double max, int[] ExcelColours, int backColour, bool fmtsOnly, out InCellFormatterCollection formats, System.Globalization.CultureInfo currentCulture, int index = 0, SharedWaterfallStateResults state = null, bool reverseFormatting = false, InCellInLineAxisType inlineAxisType = InCellInLineAxisType.None)
        {
            formats = InCellChartRenderer.GenerateWaterfall(values, pointType, length, colourPos, colourNeg, colourPosTotal
                                , colourNegTotal, dataLabelAlignment, datalabelcolor, labelformatstring, labelFontName, labelfontsize, min, max, currentCulture, index, state, inlineAxisType, true);

            //create extra for checking via RenderCell (can't auto detect)            
            if (fmtsOnly)
            {
                formats.InlineFormats = InCellChartRenderer.GenerateWaterfall(values, pointType, length, colourPos, colourNeg, colourPosTotal
                                            , colourNegTotal, dataLabelAlignment, datalabelcolor, labelformatstring, labelFontName, labelfontsize, min, max, currentCulture, index, state, inlineAxisType, false);
                formats.InlineFormatsNoNegativeFont = InCellChartRenderer.GenerateWaterfall(values, pointType, length, colourPos, colourNeg, colourPosTotal
                                            , colourNegTotal, dataLabelAlignment == InCellBarLabelType.None ? InCellBarLabelType.None : InCellBarLabelType.Outside, datalabelcolor, labelformatstring, labelFontName, labelfontsize, min, max, currentCulture, index, state, inlineAxisType, false);
                return null;
            }

            // The canvas is measured with the label font size and twice the length in bar-font
            // spaces, not with fontSize, and the height is rounded up.
            var size = GetBarSize(labelfontsize, length * 2, 200);
            size.Height = (float)Math.Ceiling(size.Height);

            //Workaround for datalabel alignment:
            if (dataLabelAlignment != InCellBarLabelType.None && !string.IsNullOrEmpty(labelFontName) && !string.IsNullOrEmpty(labelformatstring) && state != null)
            {
                float padding = 0;
                if (state.HasLeftPadding)
                    padding = state.LeftPadding;
                padding = Math.Max(padding, state.LabelWidth.Max());
                if (dataLabelAlignment == InCellBarLabelType.Outside)
                    padding *= 2; //for the space each side
                size.Width += (float)(padding * 2f);
            }

            var bipmapWithLabel = DrawBitmap(formats, fontSize, colourPos, backColour, size, ExcelColours, 200);

            return bipmapWithLabel;
        }

        /// <summary>
        /// Box plots are measured and drawn at 96 dpi, starting at (1,1) with one-bit-per-pixel
        /// text, so glyph edges are not blended; grid fitting still applies to a single run.
        /// </summary>
        public static Bitmap GenerateBoxBitmap(double?[] vals, float fontSize, int Length, int[] Colours, double[] percentiles, double? min, double? max, int[] ExcelColours, int backColour, InCellBoxValType whiskerType, InCellBoxValType dotType, double?[] vals1, int colorvals1, double?[] vals2, int colorvals2, InCellBoxMarkerType oVal1Type, InCellBoxMarkerType oVal2Type, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            formats = InCellChartRenderer.GenerateBoxPlot(vals, Length, Colours, percentiles, min, max, whiskerType, dotType, vals1, colorvals1, vals2, colorvals2, oVal1Type, oVal2Type);

            if (fmtsOnly)
                return null;

            SizeF size = GetBarSize(fontSize, Length, 96);
            size.Height = (float)Math.Ceiling(size.Height);
            return DrawBitmap(formats, fontSize, Colours[0], backColour, size, ExcelColours, 96, new PointF(1, 1), false, true);
        }

        /// <summary>
        /// A candle (low, open, close, high) drawn like a box plot.
        /// </summary>
        public static Bitmap GenerateCandleBitmap(double?[] vals, float fontSize, int Length, int[] Colours, double? min, double? max, double? prevCloseValue, int[] ExcelColours, int backColour, bool fmtsOnly, out InCellFormatterCollection formats)
        {
            // prevCloseValue goes only to GenerateCandle. Drawing uses the same 96 dpi, (1,1)
            // origin and one-bit text as GenerateBoxBitmap.
            formats = InCellChartRenderer.GenerateCandle(vals, Length, Colours, min, max, prevCloseValue);

            if (fmtsOnly)
                return null;

            SizeF size = GetBarSize(fontSize, Length, 96);
            size.Height = (float)Math.Ceiling(size.Height);
            return DrawBitmap(formats, fontSize, Colours[0], backColour, size, ExcelColours, 96, new PointF(1, 1), false, true);
        }
    }
}
