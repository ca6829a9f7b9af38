/*
 * Describes a formatted run of comment text: its start offset, length, colour, font name, size and
 * style. It converts to and from a cubecommentformat XML element and to and from a GemBox.Document
 * CharacterFormat. Equality and hashing look only at the appearance fields, not at Start or
 * Length, so two runs at different places with the same look compare equal.
 * CubeCommentFormatCollection is the list form used by CubeComment.Formats.
 */
namespace TalmeVio.Model.CubeComments
{
    using System.Drawing;
    using System.Xml;

    using GemBox.Document;

    using Color = System.Drawing.Color;

    public class CubeCommentFormat : TalmeVio.Xml.Serialization.SerialisableObject
        , System.IEquatable<CubeCommentFormat>
    {
        public int Start { get; set; }
        public int Length { get; set; }
        public Color Colour { get; set; }
        public string FontName { get; set; }
        public float FontSize { get; set; }
        public FontStyle FontStyle { get; set; }

        public CubeCommentFormat()
        {
        }

        public CubeCommentFormat(int start, int length, string fontName,
                                 float fontSize, Color color, FontStyle style)
        {
            Start = start;
            Length = length;
            FontName = fontName;
            FontSize = fontSize;
            Colour = color;
            FontStyle = style;
        }

        /// <summary>
        /// With a null font, FontSize falls back to 10, while FontName stays null and FontStyle
        /// stays at its default, Regular.
        /// </summary>
        public CubeCommentFormat(int start, int length, Font font, Color color)
        {
            Start = start;
            Length = length;
            if (font != null)
            {
                FontName = font.Name;
                FontSize = font.SizeInPoints;
                FontStyle = font.Style;
            }
            else
            {
                FontSize = 10.0f;
            }
            Colour = color;
        }

        /// <summary>
        /// Copies only the appearance; Start and Length are left as they are.
        /// </summary>
        public void CopyFormatFrom(CubeCommentFormat src)
        {
            Colour = src.Colour;
            FontName = src.FontName;
            FontSize = src.FontSize;
            FontStyle = src.FontStyle;
        }

        public CharacterFormat ToGemBoxCharacterFormat()
        {
            // Colour.ToArgb carries alpha into the GemBox colour. Each FontStyle flag maps to its
            // own GemBox setting, and underline always becomes a single underline.
            CharacterFormat fmt = new CharacterFormat()
            {
                FontName = this.FontName,
                Size = this.FontSize,
                FontColor = new GemBox.Document.Color(Colour.ToArgb()),
                Bold = FontStyle.HasFlag(FontStyle.Bold),
                Italic = FontStyle.HasFlag(FontStyle.Italic),
                Strikethrough = FontStyle.HasFlag(FontStyle.Strikeout),
                UnderlineStyle = this.FontStyle.HasFlag(FontStyle.Underline) ? UnderlineType.Single : UnderlineType.None
            };

            return fmt;
        }

        public static CubeCommentFormat FromGemBoxCharacterFormat(CharacterFormat source, int start = 0, int length = 0)
        {
            // Only R, G and B are read, so the resulting colour is fully opaque whatever alpha
            // GemBox held. Start and Length default to 0 when the caller gives no range.
            CubeCommentFormat fmt = new CubeCommentFormat(start, length, source.FontName, (float)source.Size,
                                                          System.Drawing.Color.FromArgb(source.FontColor.R, source.FontColor.G, source.FontColor.B),
                                                          GetStyleFromGemBoxCharacterFormat(source));
            return fmt;
        }

        private static System.Drawing.FontStyle GetStyleFromGemBoxCharacterFormat(CharacterFormat fmt)
        {
            System.Drawing.FontStyle style = System.Drawing.FontStyle.Regular;
            if (fmt.Bold) style |= System.Drawing.FontStyle.Bold;
            if (fmt.Italic) style |= System.Drawing.FontStyle.Italic;
            if (fmt.Strikethrough) style |= System.Drawing.FontStyle.Strikeout;
            // Any underline type other than None becomes Underline, so a double underline comes
            // back from ToGemBoxCharacterFormat as single.
            if (fmt.UnderlineStyle != UnderlineType.None) style |= System.Drawing.FontStyle.Underline;
            return style;
        }

        /// <summary>
        /// Compares appearance only. Start and Length are ignored, matching GetHashCode.
        /// </summary>
        public bool Equals(CubeCommentFormat comp)
        {
            // Check if other is null
            if (comp == null)
                return false;

            return (comp.Colour == Colour) && (comp.FontName == FontName) &&
                   (comp.FontSize == FontSize) && (comp.FontStyle == FontStyle);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CubeCommentFormat);
        }

        public override int GetHashCode()
        {
            // Each field is folded in as hash * 29 + field hash, starting from 17. The first step
            // therefore gives 17 * 29 = 493 plus Colour's hash.
            int hashcode = 17;
            hashcode = hashcode * 29 + Colour.GetHashCode();
            // A null FontName hashes as 0, matching Equals, which accepts null names.
            hashcode = hashcode * 29 + (FontName == null ? 0 : FontName.GetHashCode());
            hashcode = hashcode * 29 + FontSize.GetHashCode();
            hashcode = hashcode * 29 + FontStyle.GetHashCode();
            return hashcode;
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("cubecommentformat");

            writer.WriteElementString("start", Start.ToString());
            writer.WriteElementString("length", Length.ToString());
            writer.WriteElementString("fontname", FontName);
            // Written with the invariant culture, so ReadElementContentAsFloat,
            // which expects the XML number format, can read it back.
            writer.WriteElementString("fontsize", FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // ColorTranslator.ToHtml gives a colour name or a #RRGGBB string and drops alpha.
            // FromHtml in ReadXml turns it back into a colour.
            writer.WriteElementString("colour", ColorTranslator.ToHtml(Colour));
            // Stored as the flag integer: Bold | Underline is 1 + 4 = 5. ReadXml casts the number
            // straight back to FontStyle.
            writer.WriteElementString("fontstyle", ((int)FontStyle).ToString());

            writer.WriteEndElement();
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "cubecommentformat")
            {
                throw new System.Exception("Unexpected Node");
            }

            // Captured before the attribute loop, since IsEmptyElement reports false on an
            // attribute node.
            bool empty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
            }

            if( empty )
            {   // Must not skip an empty element, doesn't advance the read pointer
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                // Children may come in any order. Unknown ones are skipped, and the loop returns
                // at the closing cubecommentformat tag.
                switch (reader.LocalName)
                {
                    case "cubecommentformat":
                        reader.Read();
                        return;     // Done!
                    case "start":
                        Start = reader.ReadElementContentAsInt();
                        continue;
                    case "length":
                        Length = reader.ReadElementContentAsInt();
                        continue;
                    case "fontname":
                        FontName = reader.ReadElementContentAsString();
                        continue;
                    case "fontsize":
                        FontSize = reader.ReadElementContentAsFloat();
                        continue;
                    case "colour":
                        Colour = ColorTranslator.FromHtml(reader.ReadElementContentAsString());
                        continue;
                    case "fontstyle":
                        FontStyle = (FontStyle)reader.ReadElementContentAsInt();
                        continue;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Serialised under cubecommentformats, the element name on which CubeComment.ReadXml hands
    /// over to Formats.ReadXml.
    /// </summary>
    public class CubeCommentFormatCollection : TalmeVio.Xml.Serialization.SerialisableObjectCollection<CubeCommentFormat>
    {
        public CubeCommentFormatCollection():
            base("cubecommentformats")
        {
        }
    }
}
