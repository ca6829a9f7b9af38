/*
 * Extension helpers for System.Drawing. They write rectangles, points and sizes as comma-separated
 * text and parse them back, convert colors to and from HTML and CSS rgba, and resize, encode and
 * decode bitmaps. Each ToXmlString output is read back by the matching FromXmlString method.
 * Resize uses SetToHighQuality for its drawing settings. The string GetBytes overload picks a
 * format and then calls the ImageFormat overload. The Image overload of RemoveGamma saves as PNG
 * and then hands the bytes to the chunk walker.
 */
namespace TalmeVio
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Linq;
    using System.Text;

    public static class DrawingExtensions
    {
        /// <summary>
        /// Only alpha decides. A color with alpha zero counts as transparent whatever its RGB
        /// channels are.
        /// </summary>
        public static Boolean IsTransparent(this System.Drawing.Color c)
        {
            return c.A == 0;
        }

        /// <summary>
        /// Invariant culture keeps the numbers free of culture formatting, so the commas stay
        /// unambiguous on any machine. For example, Rectangle(10,20,30,40) gives "10,20,30,40".
        /// </summary>
        public static String ToXmlString(this System.Drawing.Rectangle rect)
        {
            return rect.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   rect.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   rect.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   rect.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tokens are read in X, Y, Width, Height order. Fewer than four throws
        /// IndexOutOfRangeException, extra tokens are ignored, and non-integer text throws
        /// FormatException.
        /// </summary>
        public static System.Drawing.Rectangle RectangleFromXmlString(this String s)
        {
            String[] tokens = s.Split(',');

            return new System.Drawing.Rectangle(
                Int32.Parse(tokens[0], System.Globalization.CultureInfo.InvariantCulture),
                Int32.Parse(tokens[1], System.Globalization.CultureInfo.InvariantCulture),
                Int32.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture),
                Int32.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture)
                );
        }

        /// <summary>
        /// Under a culture that uses ',' as its decimal separator, 1.5 would be written "1,5" and
        /// split into two tokens, so invariant culture is needed here.
        /// </summary>
        public static String ToXmlString(this System.Drawing.RectangleF rect)
        {
            return rect.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   rect.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   rect.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   rect.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static System.Drawing.RectangleF RectangleFFromXmlString(String s)
        {
            String[] tokens = s.Split(',');

            return new System.Drawing.RectangleF(
                Single.Parse(tokens[0], System.Globalization.CultureInfo.InvariantCulture),
                Single.Parse(tokens[1], System.Globalization.CultureInfo.InvariantCulture),
                Single.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture),
                Single.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture)
                );
        }

        public static String ToXmlString(this System.Drawing.Point pt)
        {
            return pt.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   pt.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static System.Drawing.Point PointFromXmlString(this String s)
        {
            String[] tokens = s.Split(',');

            return new System.Drawing.Point(
                Int32.Parse(tokens[0], System.Globalization.CultureInfo.InvariantCulture),
                Int32.Parse(tokens[1], System.Globalization.CultureInfo.InvariantCulture)
                );
        }

        public static String ToXmlString(this System.Drawing.PointF pt)
        {
            return pt.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   pt.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static System.Drawing.PointF PointFFromXmlString(String s)
        {
            String[] tokens = s.Split(',');

            return new System.Drawing.PointF(
                Single.Parse(tokens[0], System.Globalization.CultureInfo.InvariantCulture),
                Single.Parse(tokens[1], System.Globalization.CultureInfo.InvariantCulture)
                );
        }

        public static String ToXmlString(this System.Drawing.Size sz)
        {
            return sz.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   sz.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static System.Drawing.Size SizeFromXmlString(this String s)
        {
            String[] tokens = s.Split(',');

            return new System.Drawing.Size(
                Int32.Parse(tokens[0], System.Globalization.CultureInfo.InvariantCulture),
                Int32.Parse(tokens[1], System.Globalization.CultureInfo.InvariantCulture)
                );
        }

        public static String ToXmlString(this System.Drawing.SizeF sz)
        {
            return sz.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   sz.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static System.Drawing.SizeF SizeFFromXmlString(this String s)
        {
            String[] tokens = s.Split(',');

            return new System.Drawing.SizeF(
                Single.Parse(tokens[0], System.Globalization.CultureInfo.InvariantCulture),
                Single.Parse(tokens[1], System.Globalization.CultureInfo.InvariantCulture)
                );
        }

        /// <summary>
        /// FirstOrDefault returns Rectangle.Empty when nothing matches, hence the comparison with
        /// Empty. For example, with (0,0,10,10) in the list, point (9,9) is found but (10,0) is
        /// not.
        /// </summary>
        public static Boolean ContainsPoint(this List<System.Drawing.Rectangle> rects, System.Drawing.Point p)
        {
            // first check a rectangle contains the point (System.Drawing.Rectangle.Contains() doesn't include the bottom right corner)
            return rects.FirstOrDefault(r => r.Contains(p)) != System.Drawing.Rectangle.Empty;
        }

        #region Color Functions

        /// <summary>
        /// The weights add up to 1.0, so the result stays within 0..255. The cast truncates: pure
        /// red gives 255*0.3 = 76.5, which becomes 76. The three-argument FromArgb returns an
        /// opaque color, so the input's alpha is lost.
        /// </summary>
        public static System.Drawing.Color ToGrayScale(this System.Drawing.Color c)
        {
            int grayScale = (int) ((c.R * 0.3) + (c.G * 0.59) + (c.B * 0.11));

            return System.Drawing.Color.FromArgb(grayScale, grayScale, grayScale);
        }

        #endregion

        #region Image Functions

        public static void SetToHighQuality(this Graphics graphics)
        {
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        }

        // Resizes an image to sit inside the passed newSize.
        public static Bitmap Resize(this Bitmap image, System.Drawing.Size newSize)
        {
            // The whole source is stretched to exactly newSize, so the aspect ratio is not kept: a
            // 200x100 image sized to 50x50 comes out distorted. The caller owns the returned
            // bitmap; the source is not disposed.
            Bitmap newImage = new Bitmap(newSize.Width, newSize.Height);

            using (Graphics g = Graphics.FromImage(newImage))
            {
                g.SetToHighQuality();
                g.DrawImage(image, 0, 0, newImage.Width, newImage.Height);
            }

            return newImage;
        }

        /// <summary>
        /// ImageConverter decodes the bytes and the result is cast to Bitmap. A null result skips
        /// the resolution check and is returned as null.
        /// </summary>
        public static Bitmap GetImageFromByteArray(this Byte[] byteArray)
        {
            ImageConverter ic = new ImageConverter();
            Bitmap bm = (Bitmap) ic.ConvertFrom(byteArray);

            if (bm != null)
            {
                // Only resolutions with a fractional part are rewritten. Adding 0.5 before the int
                // cast rounds to the nearest value, so 95.9 becomes 96 and 72.3 becomes 72.
                if ((bm.HorizontalResolution != (int) bm.HorizontalResolution) ||
                    (bm.VerticalResolution != (int) bm.VerticalResolution))
                {
                    // Correct a strange glitch that has the huge resolution float values...
                    const float nearZeroRoundUp = 0.5f;
                    bm.SetResolution((int) (bm.HorizontalResolution + nearZeroRoundUp),
                        (int) (bm.VerticalResolution + nearZeroRoundUp));
                }
            }

            return bm;
        }

        /// <summary>
        /// A null extension becomes empty, then the text is lower-cased and leading dots are
        /// trimmed, so ".PNG" and "png" match alike. Any extension not listed falls back to PNG.
        /// </summary>
        public static byte[] GetBytes(this Bitmap bmp, String extension)
        {
            if (extension == null)
                extension = "";
            ImageFormat bmpFormat;

            switch (extension.ToLower().TrimStart('.'))
            {
                case "png":
                    bmpFormat = ImageFormat.Png;
                    break;
                case "bmp":
                    bmpFormat = ImageFormat.Bmp;
                    break;
                case "gif":
                    bmpFormat = ImageFormat.Gif;
                    break;
                case "jpeg":
                    bmpFormat = ImageFormat.Jpeg;
                    break;
                default:
                    bmpFormat = ImageFormat.Png;
                    break;
            }

            return GetBytes(bmp, bmpFormat);
        }

        public static byte[] GetBytes(this Image bmp, ImageFormat fmt)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, fmt);
                return ms.ToArray();
            }
        }


        /// <summary>
        /// PNG is forced because the byte overload walks PNG chunks and expects the 8-byte PNG
        /// signature first.
        /// </summary>
        public static byte[] RemoveGamma(Image input)
        {
            byte[] byteArray;
            using (MemoryStream ms = new MemoryStream())
            {
                input.Save(ms, ImageFormat.Png);
                byteArray = ms.ToArray();
            }

            return RemoveGamma(byteArray);
        }

        /// <summary>
        /// Each PNG chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC,
        /// so it spans 12 + length bytes. Chunks are copied one by one until gAMA, PLTE or IDAT is
        /// reached. Since gAMA must come before PLTE and IDAT, meeting either of those first means
        /// there is nothing to remove.
        /// </summary>
        public static byte[] RemoveGamma(byte[] data)
        {
            // See: https://levelup.gitconnected.com/how-to-remove-the-gamma-chunk-before-using-an-async-method-on-a-ios-web-view-c3a933cf13db

            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(data, 0, 8);
                Int32 pos = 8;

                //8 first bytes is for header and 12 bytes at the end is for IEND

                Byte[] temp = new Byte[4];
                Int32 dataCount = 0;
                String chunkType = String.Empty;
                while (pos < (data.Length - 12))
                {
                    //Get the chunk data size
                    Array.Copy(data, pos, temp, 0, 4);
                    // The bytes are reversed on little-endian machines so BitConverter reads the
                    // big-endian length. For example, 00 00 00 0D gives 13, the length of IHDR's
                    // data.
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(temp);
                    dataCount = BitConverter.ToInt32(temp, 0);

                    chunkType = Encoding.ASCII.GetString(data, pos + 4, 4);

                    // The gAMA chunk's 12 + dataCount bytes (16 for its 4-byte value) are skipped,
                    // and everything after it is copied in one write.
                    if (chunkType == "gAMA")
                    {
                        // Move on one chunk
                        pos += 12 + dataCount;
                        
                        ms.Write(data, pos, data.Length - pos);
                        break;
                    }

                    if (chunkType == "IDAT" || chunkType == "PLTE")
                    {
                        ms.Write(data, pos, data.Length - pos);
                        break; // Already past the GAMMA
                    }

                    ms.Write(data, pos, 12 + dataCount);
                    pos += 12 + dataCount;
                }

                byte[] outData = ms.ToArray();

                return outData;
            }
        }

        #region Rotate extension

        /// <summary>
        ///   Return the bounds of a rotated rectangle.
        /// </summary>
        /// <param name = "size"></param>
        /// <param name = "angle">Rotation in Degrees or Radians</param>
        /// <param name = "inDegrees"></param>
        /// <returns></returns>
        public static SizeF GetRotatedBounds(SizeF size, Single angle, Boolean inDegrees = true)
        {
            // 0.017453292 is pi/180, which converts degrees to radians.
            if (inDegrees)
            {
                angle = angle * 0.017453292f; // 2 * Math.PI / 360;
            }

            // Each side sums the projections of width and height onto that axis; Abs keeps it
            // positive in every quadrant. For example, 100x50 at 45 degrees gives about 106.07 x
            // 106.07.
            Single w = (Single) (Math.Abs(size.Width * Math.Cos(angle)) + Math.Abs(size.Height * Math.Sin(angle)));
            Single h = (Single) (Math.Abs(size.Width * Math.Sin(angle)) + Math.Abs(size.Height * Math.Cos(angle)));

            return new SizeF(w, h);
        }

        #endregion

        /// <summary>
        /// The cast binds the call to the IEnumerable overload. Passing the bare array would match
        /// this params method again and recurse.
        /// </summary>
        public static Color GetVisibleColor(params Color[] colors)
        {
            return GetVisibleColor(( IEnumerable<Color> ) colors);
        }
        
        /// <summary>
        /// Returns the first color with alpha above zero. For an empty or fully transparent
        /// sequence, FirstOrDefault returns default(Color), which is Color.Empty.
        /// </summary>
        public static Color GetVisibleColor(this IEnumerable<Color> colors)
        {
            return colors.FirstOrDefault(c => c.A > 0);
        }

        /// <summary>
        /// Opaque colors go through ColorTranslator, and alpha 0 maps to Color.Empty's output.
        /// Anything else becomes rgba with alpha to two decimals: 128/255 = 0.502 is written
        /// "0.50".
        /// </summary>
        public static String ToHtml(this Color c)
        {
            if (c.A == 255)
            {
                // Opaque
                return System.Drawing.ColorTranslator.ToHtml(c);
            }

            if (c.A == 0)
            {
                // Special case to handle Transparent
                return System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.Empty);
            }

            // Alpha blended
            return "rgba(" + c.R.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   c.G.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   c.B.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   ((Single) c.A/255f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        ///   Convert #AARRGGBB, #RRGGBB, #RGBA, #RGB, rgba(0,0,0,0.0) to Color
        /// </summary>
        /// <param name = "htmlColor"></param>
        /// <returns></returns>
        public static System.Drawing.Color FromHtml(this String htmlColor)
        {
            // Only '#' strings of length 5 or 9 are parsed here. #RGB, #RRGGBB and color names
            // fall through to ColorTranslator.FromHtml.
            if (!htmlColor.IsNullOrEmpty() && htmlColor[0] == '#')
            {
                if (htmlColor.Length == 5 || htmlColor.Length == 9)
                {
                    // For rendering showing #RGBA
                    if (htmlColor.Length == 5)
                    {
                        // Each digit is doubled and alpha comes last. For example, "#F008" gives
                        // red FF, green 00, blue 00 and alpha 88, which is 136.
                        String red = Char.ToString(htmlColor[1]);
                        String green = Char.ToString(htmlColor[2]);
                        String blue = Char.ToString(htmlColor[3]);
                        String alpha = Char.ToString(htmlColor[4]);

                        return System.Drawing.Color.FromArgb(Convert.ToInt32(alpha + alpha, 16),
                            Convert.ToInt32(red + red, 16),
                            Convert.ToInt32(green + green, 16),
                            Convert.ToInt32(blue + blue, 16));
                    }

                    // The 9-character form is read as AARRGGBB, so "#80FF0000" is red with alpha
                    // 128.
                    return
                        System.Drawing.Color.FromArgb(Convert.ToInt32(htmlColor.Substring(1, 2), 16),
                            Convert.ToInt32(htmlColor.Substring(3, 2), 16),
                            Convert.ToInt32(htmlColor.Substring(5, 2), 16),
                            Convert.ToInt32(htmlColor.Substring(7, 2), 16));
                }
            }
            
            if (htmlColor?.StartsWith("rgba(") == true)
            {
                // Drops the "rgba(" prefix and the final ')' to leave the four fields.
                String[] fields = htmlColor.Substring(5, htmlColor.Length - 6).Split(',');

                Int32 r = Int32.Parse(fields[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
                Int32 g = Int32.Parse(fields[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
                Int32 b = Int32.Parse(fields[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
                // Alpha is a 0..1 fraction scaled by 255 and truncated, so "0.50" written for
                // alpha 128 reads back as 127.
                Int32 a = (Int32) (Single.Parse(fields[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) * 255f);

                return System.Drawing.Color.FromArgb(a, r, g, b);
            }

            return System.Drawing.ColorTranslator.FromHtml(htmlColor);
        }

        /// <summary>
        /// Compares channels only, whereas Color equality also weighs the color's name and
        /// known-color state.
        /// </summary>
        public static Boolean EqualsArgb(this System.Drawing.Color c1, System.Drawing.Color c2)
        {
            return c1.A == c2.A && c1.R == c2.R && c1.G == c2.G && c1.B == c2.B;
        }

        /// <summary>
        /// Because only channels are compared, FromArgb(0,0,0,0) also counts as empty and is
        /// replaced by the default.
        /// </summary>
        public static Color GetValueOrDefaultIfEmpty(this Color color, Color defaultColor)
        {
            return EqualsArgb(color, System.Drawing.Color.Empty) ? defaultColor : color;
        }

        /// <summary>
        /// Bounds are inclusive, with columns mapping to X. For example, rows 2..4 and columns 1..3
        /// give Rectangle(1,2,3,3).
        /// </summary>
        public static System.Drawing.Rectangle RectangleFromRowAndColumn(Int32 r1, Int32 c1, Int32 r2, Int32 c2)
        {
            return new System.Drawing.Rectangle(c1, r1, c2 - c1 + 1, r2 - r1 + 1);
        }

    }
#endregion

}
