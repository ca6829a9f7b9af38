/*
 * Stores display settings: caption texts, colours, a font, optional image bytes, two flags and the
 * original sizes. It converts to and from an Appearance XML element. Numbers and colours are
 * written with the invariant culture and parsed back the same way. The image goes out as base64
 * only when present, and the font is written by its own WriteXml inside this element. ReadXml
 * accepts the children in any order.
 */
namespace TalmeVio.Model.TM1
{
    using System.Globalization;
    using System.Xml;

    using TalmeVio.Xml.Serialization;

    /// <summary>
    ///  Appearance Object
    /// </summary>
    public class Appearance : SerialisableObject
    {
        /// <summary>
        /// Font starts non-null, so WriteXml can call Font.WriteXml on a new object. The other
        /// properties take their type defaults.
        /// </summary>
        public Appearance()
        {
            this.Font = new ActionFont();
        }

        #region Properties

        /// <summary>
        /// BackColor and ForeColor are written as decimal unsigned integers and parsed back with
        /// uint.Parse.
        /// </summary>
        public uint BackColor { get; set; }

        public string Caption { get; set; }

        public string CaptionNotEval { get; set; }

        public bool DisplayHyperlink { get; set; }

        public ActionFont Font { get; set; }

        public uint ForeColor { get; set; }

        public string ImageName { get; set; }

        public byte[] ProcessImage { get; set; }

        public bool ResizeButtonToCaption { get; set; }

        public bool UseImage { get; set; }

        public double OrigContainerHeight { get; set; }

        public double OrigContainerWidth { get; set; }

        public double OrigHeight { get; set; }

        public double OrigWidth { get; set; }
        #endregion Properties

        #region Overrides

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Appearance");
            writer.WriteElementString("BackColor", this.BackColor.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("Caption", this.Caption);
            writer.WriteElementString("CaptionNotEval", this.CaptionNotEval);
            writer.WriteElementString("DisplayHyperlink", BoolToString(this.DisplayHyperlink));
            writer.WriteElementString("ForeColor", this.ForeColor.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("ImageName", this.ImageName);
            // Without an image no ProcessImage element is written, and ReadXml then leaves
            // ProcessImage as it was.
            if (this.ProcessImage != null)
            {
                writer.WriteElementString("ProcessImage", System.Convert.ToBase64String(this.ProcessImage));
            }
            writer.WriteElementString("ResizeButtonToCaption", BoolToString(this.ResizeButtonToCaption));
            writer.WriteElementString("UseImage", BoolToString(this.UseImage));
            this.Font.WriteXml(writer);
            // The invariant culture keeps a decimal point under any UI culture, so 12.5 is always
            // written as "12.5" and parsed back by double.Parse with the same culture.
            writer.WriteElementString("OrigContainerHeight", this.OrigContainerHeight.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("OrigContainerWidth", this.OrigContainerWidth.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("OrigHeight", this.OrigHeight.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("OrigWidth", this.OrigWidth.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "Appearance")
            {
                throw new System.Exception("Unexpected Node");
            }

            // There is no attribute loop here, so IsEmptyElement is read directly. An empty
            // Appearance leaves every property as it was.
            if (reader.IsEmptyElement)
            {   // Must not skip an empty element, doesn't advance the read pointer
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "BackColor":
                        // uint.Parse with the invariant culture throws on empty or negative text,
                        // for example an empty BackColor element.
                        this.BackColor = uint.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                        continue;
                    case "Caption":
                        this.Caption = reader.ReadElementContentAsString();
                        continue;
                    case "CaptionNotEval":
                        this.CaptionNotEval = reader.ReadElementContentAsString();
                        continue;
                    case "DisplayHyperlink":
                        this.DisplayHyperlink = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "ForeColor":
                        this.ForeColor = uint.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                        continue;
                    case "ImageName":
                        this.ImageName = reader.ReadElementContentAsString();
                        continue;
                    case "ProcessImage":
                        // The text must be well-formed base64, or FromBase64String throws a
                        // FormatException.
                        string imginB64 = reader.ReadElementContentAsString();
                        this.ProcessImage = System.Convert.FromBase64String(imginB64);
                        continue;
                    case "OrigContainerHeight":
                        this.OrigContainerHeight = double.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                        continue;
                    case "OrigContainerWidth":
                        this.OrigContainerWidth = double.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                        continue;
                    case "OrigHeight":
                        this.OrigHeight = double.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                        continue;
                    case "OrigWidth":
                        this.OrigWidth = double.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                        continue;
                    case "ResizeButtonToCaption":
                        this.ResizeButtonToCaption = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "UseImage":
                        this.UseImage = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "ActionFont":
                        // A fresh ActionFont is created before reading, so no values from the
                        // current Font carry into the one read.
                        this.Font = new ActionFont();
                        this.Font.ReadXml(reader);
                        continue;
                    // The closing Appearance tag ends the loop, and Read moves past it for the
                    // caller.
                    case "Appearance":
                        reader.Read();
                        return; // Done!
                    default:
                        // Unknown elements are skipped whole, including any content. break leaves
                        // only the switch, so the loop goes on.
                        reader.Skip();
                        break;
                }
            }
        }

        #endregion Overrides
    }
}
