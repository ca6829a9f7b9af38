/*
 * Turns user text into colors, saves gradient settings as XML and blends palette colors.
 * FromUserString sends text that starts with '#' to HTML parsing and all other text to color-name
 * lookup. ColorGradient writes its scalar settings as attributes of a colorgradient element and
 * its segment colors and band values as child elements. Its ReadXml reverses this by dispatching
 * on element names until it meets the closing tag. ColorPalette pairs a name with a color array
 * and offers per-channel linear interpolation between two colors.
 */
namespace TalmeVio.Model
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using TalmeVio.Xml.Serialization;

    public static class ColorConvertor
    {
        /// <summary>
        /// Converts a string to a color.  The string is a .NET color name or hex #FFFFFF
        /// </summary>
        public static Color FromUserString(string c)
        {
            // Null and empty input return Color.Empty without throwing.
            if (string.IsNullOrEmpty(c))
            {
                return Color.Empty;
            }

            // Only the first character picks the parser: a leading '#' sends the whole string,
            // hash included, to ColorTranslator.FromHtml, which throws on malformed input.
            if (c[0] == '#')
            {
                return ColorTranslator.FromHtml(c);
            }

            // Color.FromName does not throw for an unknown name; the result is not a known color
            // and its components are all zero.
            return Color.FromName(c);
        }
    }

    /// <summary>
    /// Gradient settings that round-trip through XML: type, start and end colors, color system and
    /// center point, plus lists of segment colors and band values that ReadXml fills from child
    /// elements.
    /// </summary>
    public class ColorGradient : SerialisableObject
    {
        /// <summary>
        /// Saved as its integer value, so renumbering or reordering members changes how saved files
        /// are read; the same holds for CenterPoint.
        /// </summary>
        public enum GradientTypes
        {
            Smooth = 0,
            Segmented,
            Banded,
            BelowMinimum
        }

        public enum CenterPoint
        {
            Middle = 0,
            Low,
            High,
            MidLow,
            MidHigh,
        }

        public GradientTypes GradientType { get; set; }
        public Color StartColor { get; set; }
        public Color EndColor { get; set; }

        public ColorSystem ColorSystem { get; set; }
        public CenterPoint Center { get; set; }

        /// <summary>
        /// Both lists have private setters and are created in the constructor, so they are never
        /// replaced; ReadXml clears and refills them in place.
        /// </summary>
        public List<Color> SegmentColors { get; private set; }
        public List<IVariable<double>> BandValues { get; private set; }

        public ColorGradient()
        {
            GradientType = GradientTypes.Smooth;
            SegmentColors = new List<Color>();
            BandValues = new List<IVariable<double>>();
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("colorgradient");
            // Enums are written as integers and colors through ColorTranslator.ToHtml, which gives
            // a name for named colors and #RRGGBB otherwise; FromHtml in ReadXml accepts both
            // forms.
            writer.WriteAttributeString("type", ((int)GradientType).ToString());
            writer.WriteAttributeString("start", ColorTranslator.ToHtml(StartColor));
            writer.WriteAttributeString("end", ColorTranslator.ToHtml(EndColor));
            writer.WriteAttributeString("system", ((int)ColorSystem).ToString());
            writer.WriteAttributeString("center", ((int)Center).ToString());

            // Empty lists are left out, so a gradient with neither list writes a colorgradient
            // element with attributes only.
            if (SegmentColors != null && SegmentColors.Count > 0)
            {
                SegmentColors.WriteXml(writer, "segmentcolors", "color", c => ColorTranslator.ToHtml(c));
            }

            if (BandValues != null && BandValues.Count > 0)
            {
                writer.WriteStartElement("bandvalues");
                foreach (var v in BandValues)
                {
                    v.WriteXml(writer);
                }
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "colorgradient")
            {
                throw new Exception("Unexpected Node");
            }

            // Must be read before MoveToNextAttribute moves the reader onto an attribute node,
            // where IsEmptyElement is false.
            var isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "type":
                        GradientType = (GradientTypes)Convert.ToInt32(reader.Value);
                        break;

                    case "start":
                        StartColor = ColorTranslator.FromHtml(reader.Value);
                        break;

                    case "end":
                        EndColor = ColorTranslator.FromHtml(reader.Value);
                        break;

                    case "system":
                        ColorSystem = (ColorSystem)Convert.ToInt32(reader.Value);
                        break;

                    case "center":
                        Center = (CenterPoint)Convert.ToInt32(reader.Value);
                        break;

                }
            }

            // A self-closing element has no children, so the method returns before the lists are
            // cleared and their current contents stay.
            if (isEmpty)
            {
                reader.Read();
                return;
            }

            reader.Read();

            bool isBandValues = false;

            // Clearing here means reading into a reused gradient replaces its segment colors and
            // band values instead of appending to them.
            SegmentColors.Clear();
            BandValues.Clear();

            while (true)
            {
                switch (reader.LocalName)
                {
                    // Met at the closing colorgradient tag; reading past it leaves the reader on
                    // the next node for the caller.
                    case "colorgradient":
                        reader.Read();
                        return;

                    case "segmentcolors":
                        SegmentColors.ReadXml(reader, "segmentcolors", "color", s => ColorTranslator.FromHtml(s));
                        break;

                    case "bandvalues":
                        // The bandvalues name is met twice, at its opening and its closing tag, so
                        // toggling turns the flag on for the child elements and off again after
                        // them.
                        isBandValues = !isBandValues;
                        reader.Read();
                        break;

                    default:
                        {
                            // Every other element is consumed by ReadUnknownElement; only double
                            // variables found while the bandvalues flag is on are kept, and
                            // everything else is dropped.
                            if (ReadUnknownElement(reader) is IVariable v)
                            {
                                if (isBandValues)
                                {
                                    if (v is IVariable<double> d)
                                    {
                                        BandValues.Add(d);
                                    }
                                }
                            }
                            break;
                        }                        
                }
            }
        }
    }
    
    /// <summary>
    /// Describes a simple array of colors to use when drawing.
    /// </summary>
    public class ColorPalette
    {
        public string Name { get; private set; }

        /// <summary>
        /// Colors used when drawing.
        /// </summary>
        public Color[] Colors { get; private set; }

        /// <summary>
        /// Creates a ColorPalette.
        /// </summary>
        public ColorPalette(string name, Color[] colors)
        {
            // The array reference is stored as passed, so later changes to the caller's array show
            // through Colors.
            this.Name = name;
            this.Colors = colors;
        }

        /// <summary>
        /// Returns a Linear Interpolate between start and end values by amount.
        /// </summary>
        /// <param name="start">Value to interpolate from</param>
        /// <param name="end">Value to interpolate to</param>
        /// <param name="amount">How much between 0 and 1</param>
        private static float Lerp(float start, float end, float amount)
        {
            // No clamping is done. Example: start 10, end 20, amount 0.25 gives 10 + 10 × 0.25 =
            // 12.5.
            var difference = end - start;
            var adjusted = difference * amount;
            return start + adjusted;
        }

        /// <summary>
        /// Returns a Linear Interpolate between two colors.
        /// </summary>
        /// <param name="colour">Colour to interpolate from</param>
        /// <param name="to">What to interpolate to</param>
        /// <param name="amount">How much between 0 and 1</param>
        public static Color Lerp(Color colour, Color to, float amount)
        {
            // Only red, green and blue are blended; FromArgb with three components returns an
            // opaque color whatever the inputs' alpha.
            var sr = (float)colour.R;
            var sg = (float)colour.G;
            var sb = (float)colour.B;

            var er = (float)to.R;
            var eg = (float)to.G;
            var eb = (float)to.B;

            // The byte cast truncates, so 0 to 255 at 0.5 gives 127.5 and then 127. For amount
            // from 0 to 1 the result lies between the two channel values and fits a byte.
            var r = (byte)Lerp(sr, er, amount);
            var g = (byte)Lerp(sg, eg, amount);
            var b = (byte)Lerp(sb, eb, amount);

            return Color.FromArgb(r, g, b);
        }
    }
}
