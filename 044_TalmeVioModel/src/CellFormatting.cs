/*
 * Describes how a cell is formatted, merges one format onto another and reads and writes formats
 * as XML. Most CellFormat properties have an unset value: null or empty text, -1, zero,
 * Color.Empty, Automatic, a None or Solid pattern, or an Unset border style. Merge copies a
 * property only after testing that value, on the source when overwriting or on the destination
 * when keeping originals. Drawing helpers turn the alignment and font settings into System.Drawing
 * objects, and the OLE color properties give the integer form used in the XML.
 * CellFormatCollection groups formats under a name, and CellFormatFile holds several such
 * collections.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using System.Data;
using System;

using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Linq;

namespace TalmeVio.Model
{
    public class CellFormat : SerialisableObject, ICellFormat
    {

        public enum HorizontalAlignments
        {
            Automatic = 0,
            Left = 1,
            Center = 2,
            Right = 3
        }

        public enum VerticalAlignments
        {
            Automatic = 0,
            Top = 1,
            Center = 2,
            Bottom = 3,
        }

        /// <summary>
        /// Automatic marks the setting as unset, so Merge lets other formats fill it in, while On
        /// and Off are explicit. GetFont and GetValidFont add a style only for On.
        /// </summary>
        public enum DoFormatting
        {
            Off = 0,
            On = 1,
            Automatic = 2

        }
	    
        /// <summary>
        /// An empty string maps to Automatic and anything else goes to Enum.ParseEnum. s must not
        /// be null, because its Length is read first.
        /// </summary>
        private static DoFormatting DoFormatFromString(string s)
        {
            if (s.Length == 0)
                return DoFormatting.Automatic;

            return Enum.ParseEnum<DoFormatting>(s, true);
        }
        /// <summary>
        /// Puts the format back to the values Merge treats as not set and gives it a new Borders
        /// object. Any Borders reference taken earlier therefore no longer belongs to this format.
        /// </summary>
        public void Clear()
        {
            this.Name = null;
            TextAlignment = HorizontalAlignments.Automatic;
            VerticalAlignment = VerticalAlignments.Automatic;
            // -1 means no indent is set. Merge copies an indent only when it is above -1, so 0 is
            // an explicit value.
            IndentLevel = -1;
            Orientation = 0;
            ForeColor = Color.Empty;
            BackColor = Color.Empty;
            Bold = DoFormatting.Automatic;
            Italic = DoFormatting.Automatic;
            Underline = DoFormatting.Automatic;
            WrapText = DoFormatting.Automatic;
            FontFamily = null;
            // -1 leaves FontValid false and makes GetValidFont fall back to its default size.
            FontSize = -1;
            NumberFormat = null;
            Pattern = Patterns.None;
            PatternColor = Color.Empty;
            Protected = DoFormatting.Automatic;

            Borders = new Borders();

        }

        public bool HasConditionalFormatting { get; set; }

        public string Name { get; set; }

        #region Implementation


        /// <summary>
        /// Only Clear replaces this object; the other members read or fill in the existing one.
        /// </summary>
        public IBorders Borders { get; private set; }


        public HorizontalAlignments TextAlignment { get; set; }

        public VerticalAlignments VerticalAlignment { get; set; }

        /// <summary>
        /// Builds a new StringFormat on each call from the two alignments. Automatic maps to Near
        /// horizontally and to Far vertically, so Right with an Automatic vertical alignment gives
        /// Far and Far. StringFormat is disposable, and the caller owns it.
        /// </summary>
        public StringFormat GetStringAlignment()
        {
            StringFormat Format = new StringFormat();
            switch (TextAlignment)
            {
                case HorizontalAlignments.Center:
                    Format.Alignment = StringAlignment.Center;
                    break;
                case HorizontalAlignments.Right:
                    Format.Alignment = StringAlignment.Far;
                    break;
                case HorizontalAlignments.Automatic:
                case HorizontalAlignments.Left:
                default:
                    Format.Alignment = StringAlignment.Near;
                    break;
            }

            switch (VerticalAlignment)
            {
                case VerticalAlignments.Center:
                    Format.LineAlignment = StringAlignment.Center;
                    break;
                case VerticalAlignments.Top:
                    // Top maps to Near, and Automatic and Bottom map to Far, the same as the
                    // vertical mapping in GetContentAlignment.
                    Format.LineAlignment = StringAlignment.Near;
                    break;
                case VerticalAlignments.Automatic:
                case VerticalAlignments.Bottom:
                default:
                    Format.LineAlignment = StringAlignment.Far;
                    break;
            }

            return Format;

        }


        /// <summary>
        /// Picks the vertical row first and the horizontal column inside it, treating Automatic as
        /// Bottom and as Left. For example, Top with Right gives TopRight, and Automatic with
        /// Automatic gives BottomLeft.
        /// </summary>
        public ContentAlignment GetContentAlignment()
        {
            switch (VerticalAlignment)
            {
                case VerticalAlignments.Center:
                    switch (TextAlignment)
                    {
                        case HorizontalAlignments.Center:
                            return ContentAlignment.MiddleCenter;
                        case HorizontalAlignments.Right:
                            return ContentAlignment.MiddleRight;
                        case HorizontalAlignments.Automatic:
                        case HorizontalAlignments.Left:
                        default:
                            return ContentAlignment.MiddleLeft;

                    }

                case VerticalAlignments.Top:
                    switch (TextAlignment)
                    {
                        case HorizontalAlignments.Center:
                            return ContentAlignment.TopCenter;
                        case HorizontalAlignments.Right:
                            return ContentAlignment.TopRight;
                        case HorizontalAlignments.Automatic:
                        case HorizontalAlignments.Left:
                        default:
                            return ContentAlignment.TopLeft;

                    }
                case VerticalAlignments.Automatic:
                case VerticalAlignments.Bottom:
                default:
                    switch (TextAlignment)
                    {
                        case HorizontalAlignments.Center:
                            return ContentAlignment.BottomCenter;
                        case HorizontalAlignments.Right:
                            return ContentAlignment.BottomRight;
                        case HorizontalAlignments.Automatic:
                        case HorizontalAlignments.Left:
                        default:
                            return ContentAlignment.BottomLeft;

                    }
            }
        }

        public int IndentLevel { get; set; }

        /// <summary>
        /// 0 counts as unset in Merge, so an orientation of 0 on the source never overwrites the
        /// destination.
        /// </summary>
        public int Orientation { get; set; }

        public Color BackColor { get; set; }


        public Color ForeColor { get; set; }

        public Color PatternColor { get; set; }

        /// <summary>
        /// Merge treats both None and Solid as unset, through PatternToAutomatic.
        /// </summary>
        public Patterns Pattern { get; set; }


        public DoFormatting Bold { get; set; }

        public DoFormatting Italic { get; set; }


        public DoFormatting Protected { get; set; }

        public DoFormatting Underline { get; set; }

        public DoFormatting Strikethrough { get; set; }

        public DoFormatting WrapText { get; set; }


        public string FontFamily { get; set; }

        public int FontSize { get; set; }

        /// <summary>
        /// True only with a positive size and a non-empty family, the two values GetFont passes to
        /// Font unchanged.
        /// </summary>
        public bool FontValid
        {
            get => (this.FontSize > 0 && !string.IsNullOrEmpty(this.FontFamily));
        }

        /// <summary>
        /// Uses FontFamily and FontSize as stored, with no defaults. With the cleared size of -1
        /// the Font constructor throws ArgumentException, so check FontValid first or use
        /// GetValidFont. Only On adds a style, so Off and Automatic both give a regular weight.
        /// </summary>
        public Font GetFont()
        {
            FontStyle style = FontStyle.Regular;

            if (Bold == DoFormatting.On)
            {
                style |= FontStyle.Bold;
            }

            if (Italic == DoFormatting.On)
            {
                style |= FontStyle.Italic;
            }

            if (Underline == DoFormatting.On)
            {
                style |= FontStyle.Underline;
            }

            return new Font(FontFamily, FontSize, style);
        }

        /// <summary>
        /// Follows the same style rules as GetFont, but a null or empty family becomes Arial and a
        /// negative size becomes 8, so a cleared format still yields a font.
        /// </summary>
        public Font GetValidFont()
        {
            FontStyle style = FontStyle.Regular;

            if (Bold == DoFormatting.On)
            {
                style |= FontStyle.Bold;
            }

            if (Italic == DoFormatting.On)
            {
                style |= FontStyle.Italic;
            }

            if (Underline == DoFormatting.On)
            {
                style |= FontStyle.Underline;
            }

            var fontSize = this.FontSize < 0 ? 8 : FontSize;  // validate font size - just use 8 if not set, on the assumption that we should always be using the font options as we are excel compatible
            return new Font(string.IsNullOrEmpty(FontFamily) ? "Arial" : FontFamily, fontSize, style);
        }

        /// <summary>
        /// Math.Round with no mode rounds halves to even, so 10.5 gives 10, 11.5 gives 12 and 9.75
        /// gives 10.
        /// </summary>
        private static int RoundFontSize(float fontSize)
        {
            //Some fonts can return decimal font sizes which round down
            var roundedFontSize = Math.Round(fontSize,0);
            return (int)roundedFontSize;
        }

        /// <summary>
        /// Reads a font back into the format and rounds its size in points. A style the font lacks
        /// becomes Automatic rather than Off, so a later Merge from this format leaves that style
        /// on the destination alone. A 10.5 point bold font gives size 10 and Bold On.
        /// </summary>
        public void SetFont(Font font)
        {
            FontFamily = font.FontFamily.Name;
            FontSize = RoundFontSize(font.SizeInPoints);
            Bold = font.Bold ? DoFormatting.On : DoFormatting.Automatic;
            Italic = font.Italic ? DoFormatting.On : DoFormatting.Automatic;
            Underline = font.Underline ? DoFormatting.On : DoFormatting.Automatic;
        }

        /// <summary>Determines if this cells format matches a specified font.</summary>
        /// <remarks>Used for optimisation of displaying cells</remarks>
        /// <param name="font">The font to match - usually the default font used when rendering</param>
        /// <returns>True if this components font properties match the specified font - otherwise false</returns>
        public bool MatchesFont(Font font)
        {
            // Off and Automatic both match a font without that style. Sizes are compared after the
            // same rounding SetFont uses, so a format filled by SetFont matches the font it came
            // from.
            return (font.FontFamily.Name == FontFamily &&
                    RoundFontSize(font.SizeInPoints) == FontSize &&
                    font.Bold == (Bold == DoFormatting.On) &&
                    font.Italic == (Italic == DoFormatting.On) &&
                    font.Underline == (Underline == DoFormatting.On));
        }


        /// <summary>
        /// Null, empty and "General" all count as unset in Merge.
        /// </summary>
        public string NumberFormat { get; set; }

        /// <summary>
        /// Color.Empty is stored as -1, and every other color goes through ColorTranslator.ToOle,
        /// which keeps no alpha. Color.FromArgb(255, 0, 0) becomes 255, because red sits in the low
        /// byte.
        /// </summary>
        public static int ToOle(Color c)
        {
            if (c != Color.Empty)
            {
                return ColorTranslator.ToOle(c);
            }

            return -1;
        }

        /// <summary>
        /// Reverses ToOle. -1 gives Color.Empty, and any other integer goes through
        /// ColorTranslator.FromOle, so 255 reads back with red 255, green 0 and blue 0.
        /// </summary>
        public static Color FromOle(int i)
        {
            if (i != -1)
            {
                return ColorTranslator.FromOle(i);
            }

            return Color.Empty;
        }

        /// <summary>
        /// These integer forms are what WriteXml writes and ReadXml sets; setting -1 clears the
        /// color.
        /// </summary>
        public int BackColorOle
        {
            get => ToOle(this.BackColor);
            set => this.BackColor = FromOle(value);
        }

        public int ForeColorOle
        {
            get => ToOle(this.ForeColor);
            set => this.ForeColor = FromOle(value);
        }

        public int PatternColorOle
        {
            get => ToOle(this.PatternColor);
            set => this.PatternColor = FromOle(value);
        }

        #endregion

        /// <summary>
        /// Clear gives a new format the unset values, which Get and Clone then fill in.
        /// </summary>
        public CellFormat()
        {
            Clear();
        }


        #region Copy, Merge etc

        /// <summary>
        /// Copies only the properties Source has set onto a cleared format, through Merge with
        /// KeepOriginal false. Name is not part of a merge, so the result has none.
        /// </summary>
        public static CellFormat Get(ICellFormat Source)
        {
            CellFormat result = new CellFormat();

            result.Merge(Source);

            return result;
        }

        #endregion

        #region Serialization
		/// <summary>
		/// The reader must sit on a format element. The name attribute is taken first. Child
		/// elements are then matched by local name, in any order, until the closing format tag,
		/// which is consumed so that the reader ends on the next node.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
            if (reader.LocalName != "format")
            {
                throw new Exception("Unexpected Node");
            }

            // Captured before moving to the attributes, because IsEmptyElement is always false on
            // an attribute node.
            bool isEmptyElement = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "name")
                {
                    this.Name = reader.Value;
                }
            }

            if (isEmptyElement)
            {
                reader.Read();
                return;
            }

            // Steps from the element, or from its last attribute, to its first child.
            reader.Read();

            // Each case consumes its whole element, so the loop ends only when it reaches the
            // closing format tag.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "format":
                        reader.Read();
                        return;
                    case "fontname":
                        this.FontFamily = reader.ReadElementContentAsString();
                        break;
                    case "fontsize":
                        this.FontSize = reader.ReadElementContentAsInt();
                        break;
                    // An empty element stands for -1, which FromOle turns into Color.Empty. A
                    // non-numeric value makes Convert.ToInt32 throw FormatException.
                    case "forecolour":
                    {
                        string OleColor = reader.ReadElementContentAsString();
                        ForeColorOle = (string.IsNullOrEmpty(OleColor) ? -1 : Convert.ToInt32(OleColor));

                        break;
                    }
                    case "backcolour":
                    {
                        string OleColor = reader.ReadElementContentAsString();

                        BackColorOle = (string.IsNullOrEmpty(OleColor) ? -1 : Convert.ToInt32(OleColor));

                        break;
                    }
                    // Stored as the integer WriteXml writes: 0 for Off, 1 for On and 2 for
                    // Automatic.
                    case "fontbold":
                        this.Bold = (DoFormatting)reader.ReadElementContentAsInt();
                        break;
                    case "fontitalic":
                        this.Italic = (DoFormatting)reader.ReadElementContentAsInt();
                        break;
                    case "fontunderline":
                        this.Underline = (DoFormatting)reader.ReadElementContentAsInt();
                        break;
                    case "wraptext":
                        this.WrapText = (DoFormatting)reader.ReadElementContentAsInt();
                        break;
                    // Accepts either the numeric form WriteXml produces, such as "2" for Center,
                    // or a name. "Centre" in any letter case becomes "center" before
                    // Enum.ParseEnum. An empty value gives Automatic, and the break then leaves
                    // the switch.
                    case "alignment":
                    {
                        string numAlig = reader.ReadElementContentAsString();
                        int intAlig;

                        if (int.TryParse(numAlig,out intAlig)) // old file format using enums.
                        {
                            TextAlignment = (HorizontalAlignments) intAlig; 
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(numAlig))
                            {
                                TextAlignment = HorizontalAlignments.Automatic;
                                break;
                            }

                            if (numAlig.ToLower() == "centre")
                            {
                                numAlig = "center";
                            }

                            TextAlignment = Enum.ParseEnum<HorizontalAlignments>(numAlig, true);
                        }

                        break;
                    }
                    // Handled like alignment, except there is no Centre spelling; an empty value
                    // gives Automatic.
                    case "verticalalignment":
                    {
                        string numAlig = reader.ReadElementContentAsString();
                        int intAlig;

                        if (int.TryParse(numAlig, out intAlig)) // old file format using enums.
                        {
                            VerticalAlignment = (VerticalAlignments)intAlig; 
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(numAlig))
                            {
                                VerticalAlignment = VerticalAlignments.Automatic;
                                break;
                            }

                            VerticalAlignment = Enum.ParseEnum<VerticalAlignments>(numAlig, true);
                        }

                        break;
                    }
                    case "numberformat":
                        this.NumberFormat = reader.ReadElementContentAsString();
                        break;
                    case "borders":
                        // this should happen first before reading bordercolor, borderweight or borderstyle
                        ((Borders)this.Borders).ReadXml(reader);
                        break;
                    // The following three cases are part of a legacy file format
                    case "bordercolor":
                        {
                            // this is after we've read in borders so that we overwrite the default border color
                            string OleColor = reader.ReadElementContentAsString();
                            this.Borders.Color = FromOle(string.IsNullOrEmpty(OleColor) ? -1 : Convert.ToInt32(OleColor));
                            break;
                        }
                    case "borderweight":
                        // this is after we've read in borders so that we overwrite the default border weight
                        this.Borders.Weight = Enum.ParseEnum<Borders.BorderWeights>(reader.ReadElementContentAsString());
                        break;
                    case "borderstyle":
                        // this is after we've read in borders so that we overwrite the default border style
                        this.Borders.Style = Enum.ParseEnum<Borders.BorderStyles>(reader.ReadElementContentAsString());
                        break;
                    // Stored as plain integers; -1 keeps the indent unset.
                    case "indentlevel":
                        IndentLevel = reader.ReadElementContentAsInt();
                        break;
                    case "orientation":
                        Orientation = reader.ReadElementContentAsInt();
                        break;
                    case "pattern":
                        Pattern = (Patterns)reader.ReadElementContentAsInt();
                        break;
                    case "patterncolor":
                        {
                            string OleColor = reader.ReadElementContentAsString();
                            PatternColorOle = (string.IsNullOrEmpty(OleColor) ? -1 : Convert.ToInt32(OleColor));

                            break;
                        }
                    default:
                    {
                        // Skip passes over an unrecognised element together with its children, so
                        // elements this reader does not know are ignored rather than failing the
                        // read.
                        reader.Skip();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Font size, colors, styles, alignments, indent, orientation and pattern are written even
        /// when unset, so a cleared size appears as "-1". Enums and colors go out as integers,
        /// which ReadXml reads back through its numeric branches.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("format");

            // Null and empty names both leave the attribute out, so either reads back as null.
            if (!string.IsNullOrEmpty(Name))
            {
                //create an attribute w/ the cell format name
                writer.WriteAttributeString("name", this.Name);
            }

            //start the indiv cell format settings section
            if (!string.IsNullOrEmpty(FontFamily))
            {
                // Left out when empty, so an empty family reads back as null, the cleared value.
                writer.WriteElementString("fontname", FontFamily);
            }

            writer.WriteElementString("fontsize", FontSize.ToString());
            writer.WriteElementString("forecolour", ForeColorOle.ToString());
            writer.WriteElementString("backcolour", BackColorOle.ToString());

            //bold italic underline format strike
            writer.WriteElementString("fontbold", Convert.ToInt32(Bold).ToString());
            writer.WriteElementString("fontitalic", Convert.ToInt32(Italic).ToString());
            writer.WriteElementString("fontunderline", Convert.ToInt32(Underline).ToString());
            writer.WriteElementString("wraptext", Convert.ToInt32(WrapText).ToString());

            // Alignments are written as numbers, not names, so ReadXml reads them back through its
            // numeric path.
            writer.WriteElementString("alignment", Convert.ToInt32(TextAlignment).ToString());
            writer.WriteElementString("verticalalignment", Convert.ToInt32(VerticalAlignment).ToString());
            if (!String.IsNullOrEmpty(NumberFormat))
            {
                writer.WriteElementString("numberformat", NumberFormat);
            }
            ((Borders)this.Borders).WriteXml(writer);
            writer.WriteElementString("indentlevel", this.IndentLevel.ToString());
            writer.WriteElementString("orientation", this.Orientation.ToString());
            writer.WriteElementString("pattern", ((int)this.Pattern).ToString());
            writer.WriteElementString("patterncolor", PatternColorOle.ToString());


            writer.WriteEndElement(); //end this cell format

        }
        #endregion

        #region Clone etc

        /// <summary>
        /// Builds a fresh cleared format and fills it with CopyFrom, so the clone has its own
        /// Borders object rather than sharing this one's.
        /// </summary>
        public CellFormat Clone()
        {
            CellFormat Result = new CellFormat();
            Result.CopyFrom(this);
            return Result;
        }

        /// <summary>
        /// Unlike Merge, copies values as they are, whether set or unset. Border values are written
        /// into this format's existing Borders through the static Borders.CopyFrom.
        /// </summary>
        public void CopyFrom(CellFormat src)
        {
            FontFamily = src.FontFamily;
            FontSize = src.FontSize;
            ForeColor = src.ForeColor;
            BackColor = src.BackColor;
            Bold = src.Bold;
            Italic = src.Italic;
            Underline = src.Underline;
            WrapText = src.WrapText;
            TextAlignment = src.TextAlignment;
            VerticalAlignment = src.VerticalAlignment;
            Protected = src.Protected;
            Pattern = src.Pattern;
            PatternColor = src.PatternColor;
            TalmeVio.Model.Borders.CopyFrom(src.Borders, this.Borders);
            IndentLevel = src.IndentLevel;
            Orientation = src.Orientation;

        }
        #endregion

        #region Merging

        /// <summary>
        /// Always false, so Merge never hands a CellFormat destination to CustomMerge, which only
        /// throws.
        /// </summary>
        public bool UseCustomMerging => false;

        public void CustomMerge(ICellFormat format, bool IgnoreBorders = false)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// With KeepOriginal false, each property Source has set overwrites Destination, and
        /// Source's unset properties leave Destination alone.
        /// </summary>
        public static void Apply(ICellFormat Source, ICellFormat Destination, bool IgnoreBorders)
        {
            Merge(Source, Destination, false, IgnoreBorders);
        }


        public static void Apply(ICellFormat Source, ICellFormat Destination)
        {
            Apply(Source, Destination, false);
        }

        /// <summary>
        /// Merges cf into this format with the same rule as Apply, borders included.
        /// </summary>
        public void Merge(ICellFormat cf)
        {
            Merge(cf, this, false);
        }

        /// <summary>
        /// Borders are always merged by this overload.
        /// </summary>
        public static void Merge(ICellFormat Source, ICellFormat Destination, bool KeepOriginal)
        {
            Merge(Source, Destination, KeepOriginal, false);
        }

        /// <summary>
        /// Applies the settings of the source to the destination
        /// </summary>
        /// <param name="Source">The Formatting settings whose values will be taken</param>
        /// <param name="Destination">The Formatting settings whose values will be overwritten by the source</param>
        /// <param name="KeepOriginal">If true values already set in the destination will not be overwritten</param>
        public static void Merge(ICellFormat Source, ICellFormat Destination, bool KeepOriginal, bool IgnoreBorders)
        {

            // A destination with its own merge logic gets the whole job, and KeepOriginal is not
            // passed on to it.
            if (Destination.UseCustomMerging)
            {
                Destination.CustomMerge(Source, IgnoreBorders);
                return;
            }



            // Decides whose values are tested for being set: the source's when overwriting, the
            // destination's when keeping originals. The value copied is always the source's.
            ICellFormat SetPropertyObject = GetObjectToCheck(Source, Destination, KeepOriginal);

            // Each test below copies when "value is set" equals UseSource. With KeepOriginal
            // false, a set source value is copied; with KeepOriginal true, a value is copied only
            // where the destination's is unset. Example: with KeepOriginal true, a destination
            // FontSize of -1 and a source of 10, "-1 > -1" is false, which matches UseSource
            // false, so the size becomes 10.
            bool UseSource = !KeepOriginal;

            //Number format
            string finalNumberFormat = SetPropertyObject.NumberFormat;
            // A number format counts as set when it is neither empty nor "General".
            if ((!string.IsNullOrEmpty(finalNumberFormat) && finalNumberFormat != "General") == UseSource)
            {
                Destination.NumberFormat = Source.NumberFormat;
            }

            //Font Name
            if (!string.IsNullOrEmpty(SetPropertyObject.FontFamily) == UseSource)
            {
                Destination.FontFamily = Source.FontFamily;
            }

            //Font Size
            if ((SetPropertyObject.FontSize > -1) == UseSource)
            {
                Destination.FontSize = Source.FontSize;
            }

            //Colours
            Color SourceForeColour = SetPropertyObject.ForeColor;
            Color SourceBackColour = SetPropertyObject.BackColor;
            Color patternColour = SetPropertyObject.PatternColor;


            // A color counts as set only when it is not Empty and its alpha is not 0. A fully
            // transparent color is therefore treated as unset, while NoneColor, with alpha 1,
            // counts as set.
            if ((SourceForeColour != Color.Empty && SourceForeColour.A != 0) == UseSource)
            {
                Destination.ForeColor = Source.ForeColor;
            }

            if ((SourceBackColour != Color.Empty && SourceBackColour.A != 0) == UseSource)
            {
                Destination.BackColor = Source.BackColor;
            }

            if ((patternColour != Color.Empty && patternColour.A != 0) == UseSource)
            {
                Destination.PatternColor = Source.PatternColor;
            }


            //Strikethrough
            if ((SetPropertyObject.Strikethrough != DoFormatting.Automatic) == UseSource)
            {
                Destination.Strikethrough = Source.Strikethrough;
            }

            //Bold
            if ((SetPropertyObject.Bold != DoFormatting.Automatic) == UseSource)
            {
                Destination.Bold = Source.Bold;
            }

            //Italic
            if ((SetPropertyObject.Italic != DoFormatting.Automatic) == UseSource)
            {
                Destination.Italic = Source.Italic;
            }

            //Underline
            if ((SetPropertyObject.Underline != DoFormatting.Automatic) == UseSource)
            {
                Destination.Underline = Source.Underline;
            }

            //Wrap text
            if ((SetPropertyObject.WrapText != DoFormatting.Automatic) == UseSource)
            {
                Destination.WrapText = Source.WrapText;
            }

            //Protection
            if ((SetPropertyObject.Protected != DoFormatting.Automatic) == UseSource)
            {
                Destination.Protected = Source.Protected;
            }

            //Horizontal alignment
            if (((int)SetPropertyObject.TextAlignment != (int)HorizontalAlignments.Automatic) == UseSource)
            {
                Destination.TextAlignment = Source.TextAlignment;
            }

            //Vertical alignment
            if (((int)SetPropertyObject.VerticalAlignment != (int)VerticalAlignments.Automatic) == UseSource)
            {
                Destination.VerticalAlignment = Source.VerticalAlignment;
            }

            //Pattern
            if ((PatternToAutomatic(SetPropertyObject.Pattern) != Patterns.Automatic) == UseSource)
            {
                Destination.Pattern = Source.Pattern;
            }

            //Borders
            if (!IgnoreBorders)
            {
                IBorders srcBorders = Source.Borders;
                IBorders destBorders = Destination.Borders;

                CheckAndUpdateBorder(UseSource, srcBorders[TalmeVio.Model.Borders.BorderPositions.Top], destBorders[TalmeVio.Model.Borders.BorderPositions.Top], KeepOriginal);
                CheckAndUpdateBorder(UseSource, srcBorders[TalmeVio.Model.Borders.BorderPositions.Right], destBorders[TalmeVio.Model.Borders.BorderPositions.Right], KeepOriginal);
                CheckAndUpdateBorder(UseSource, srcBorders[TalmeVio.Model.Borders.BorderPositions.Bottom], destBorders[TalmeVio.Model.Borders.BorderPositions.Bottom], KeepOriginal);
                CheckAndUpdateBorder(UseSource, srcBorders[TalmeVio.Model.Borders.BorderPositions.Left], destBorders[TalmeVio.Model.Borders.BorderPositions.Left], KeepOriginal);
            }

            //Indent
            if ((SetPropertyObject.IndentLevel > -1) == UseSource)
            {
                Destination.IndentLevel = Source.IndentLevel;
            }

            //Orientation
            if ((SetPropertyObject.Orientation != 0) == UseSource)
            {
                Destination.Orientation = Source.Orientation;
            }


        }

        /// <summary>
        /// A border counts as set when its style is not Unset. If the chosen border passes, style
        /// and weight are both copied from the source, and the color is copied only if the chosen
        /// border's color also passes the same test. Example with KeepOriginal false: a source Top
        /// border that has a style and Color.Empty gives the destination that style and weight but
        /// keeps the destination's color.
        /// </summary>
        private static void CheckAndUpdateBorder(bool IsPropertySet, IBorder borderSource, IBorder borderDestination, bool KeepOriginal)
        {
            IBorder SetPropertyBorder = GetObjectToCheck(borderSource, borderDestination, KeepOriginal);
            Borders.BorderStyles Style = SetPropertyBorder.Style;
            if ((Style != TalmeVio.Model.Borders.BorderStyles.Unset) == IsPropertySet && !(Style == TalmeVio.Model.Borders.BorderStyles.Unset) == IsPropertySet)
            {
                borderDestination.Style = borderSource.Style;
                borderDestination.Weight = borderSource.Weight;
                if ((SetPropertyBorder.Color != Color.Empty) == IsPropertySet)
                {
                    borderDestination.Color = borderSource.Color;
                }
            }
        }


        /// <summary>
        /// Returns Destination when keeping originals and Source otherwise; used both for whole
        /// formats and for single borders.
        /// </summary>
        private static T GetObjectToCheck<T>(T Source, T Destination, bool KeepOriginal)
        {
            return KeepOriginal ? Destination : Source;
        }

        /// <summary>
        /// Folds None and Solid into Automatic, so that Merge and PatternIsAutomatic treat all
        /// three as no pattern; other patterns pass through unchanged.
        /// </summary>
        private static Patterns PatternToAutomatic(Patterns val)
        {
            if (val == Patterns.None)
            {
                return Patterns.Automatic;
            }
            if (val == Patterns.Solid)
            {
                return Patterns.Automatic;
            }

            return val;
        }

        public static Boolean PatternIsAutomatic(Patterns val)
        {
            return (PatternToAutomatic(val) == Patterns.Automatic);
        }

        // any fields that we've set to automatic in the cell
        // format structure get set the way Excel would normally
        // display them
        public static void ApplyUnsetProperties(ICellFormat Source, ICellFormat Destination)
        {
            // Handles only the two colors. Where Source's color is Empty, Destination gets
            // NoneColor, which Merge and the OLE properties treat as a real color; where Source
            // has a color, Destination is left as it is.
            if (Source.BackColor == Color.Empty)
            {
                Destination.BackColor = NoneColor;
            }

            if (Source.ForeColor == Color.Empty)
            {
                Destination.ForeColor = NoneColor;
            }
        }

        /// <summary>
        /// Not equal to Color.Empty and with alpha 1, so it passes Merge's test for a set color.
        /// </summary>
        public static Color NoneColor = Color.FromArgb(1, 1, 1, 1);

        #endregion
    }

    /// <summary>
    /// A named list of CellFormats that reads and writes itself as a cellformatting element, with
    /// each format as a child element.
    /// </summary>
    public class CellFormatCollection : List<CellFormat>, ISerialisableObject, System.Xml.Serialization.IXmlSerializable
    {
        public String Name { get; set; }

        /// <summary>
        /// A linear search that returns the first format whose Name equals StyleName, or null. With
        /// duplicate names, the later formats are never found here.
        /// </summary>
        public CellFormat this[string StyleName]
        {
            get
            {
                foreach (CellFormat Style in this)
                {
                    if (Style.Name == StyleName)
                    {
                        return Style;
                    }
                }
                return null;
            }
        }

        #region Xml Serialisation

        /// <summary>
        /// Empties the list before checking the element, so even a failed read leaves it empty.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            this.Clear();

            if (reader.LocalName != "cellformatting")
            {
                throw new Exception("Unexpected Node");
            }

            // Taken before the attributes are visited, for the same reason as in
            // CellFormat.ReadXml.
            bool isEmptyElement = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "name")
                {
                    this.Name = reader.Value;
                }
            }

            if (isEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            // Every node up to the closing cellformatting tag is handed to a new CellFormat, so
            // each must be a format element. Any other node, whitespace included, makes
            // CellFormat.ReadXml throw.
            while (true)
            {

                if (reader.LocalName == "cellformatting")
                {
                    reader.Read();
                    return;
                }

                CellFormat cf = new CellFormat();
                cf.ReadXml(reader);
                this.Add(cf);
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("cellformatting");
            writer.WriteAttributeString("name", this.Name);

            //then go through the collection and write these xml collections to the file
            foreach (CellFormat cellFormatSlice in this)
            {
                cellFormatSlice.WriteXml(writer);
            }

            writer.WriteEndElement();
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Delegates to the static SerialisableObject helpers, as LoadXml and SaveXml do.
        /// </summary>
        public string Xml
        {
            get
            {
                return SerialisableObject.GetXml(this);
            }
            set
            {
                SerialisableObject.SetXml(this,value);
            }
        }

        public void LoadXml(string Path)
        {
            SerialisableObject.LoadXml(this,Path);
        }

        public void SaveXml(string Path)
        {
            SerialisableObject.SaveXml(this,Path);
        }
		/// <summary>
		/// No schema is provided, the usual return for IXmlSerializable.
		/// </summary>
		public XmlSchema GetSchema()
		{
			return null;
		}
		#endregion

    }

    /// <summary>
    /// Several named CellFormatCollections, kept in the SerialisableObjectCollection base.
    /// </summary>
    public class CellFormatFile : SerialisableObjectCollection<CellFormatCollection>
    {
        public CellFormatFile() :
            base("xl3formatting")
        {
        }

        public CellFormatCollection this[string ThemeName]
        {
            get
            {
                // Returns the first collection whose Name matches, or null when none does.
                return this.Where(cfc => cfc.Name == ThemeName).FirstOrDefault();
            }
        }
    }
}
