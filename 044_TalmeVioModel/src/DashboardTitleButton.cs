/*
 * Holds the settings of one dashboard title button (size, margins, colours, label, tooltip, linked
 * range, output parameters, actions and an optional image) and round-trips them through a "button"
 * XML element. WriteXml emits the child elements in a fixed order, while ReadXml dispatches on
 * each child's local name, so reading does not depend on that order. Nested objects such as the
 * label, output parameters, tooltip variable and linked range are serialised by their own readers
 * and writers or by the shared Workbook and SerialisableObject helpers.
 * DashboardTitleButtonCollection passes "buttons" as its name to its base collection.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class DashboardTitleButton : SerialisableObject
	{
		/// <summary>
		/// Label and Outputs start non-null so ReadXml and WriteXml can call into them directly;
		/// IsImage defaults to true, and Tooltip, LinkToRange and Image stay null until they are
		/// set or read.
		/// </summary>
		public DashboardTitleButton()
		{
			IsImage = true;
			Label = new DashboardLabel();
			Outputs = new OutputParameterCollection();
		}

		public DashboardLabel Label { get; private set; }

		public IVariable<string> Tooltip { get; set; }

        public OutputParameterCollection Outputs { get; private set; }

        public DashboardTitleButtonAction Action { get; set; }

        public DashboardTitleButtonDashboardAction DashboardAction { get; set; }

        public Image Image { get; set; }

        public double Width { get; set; }
        
        public double Height { get; set; }

        public double TopMargin { get; set; }
        
        public double LeftMargin { get; set; }

        public double BottomMargin { get; set; }

        public double RightMargin { get; set; }

        public bool KeepRatio { get; set; }

        public bool IsImage { get; set; }

        public Range LinkToRange { get; set; }

        public string ItemAction { get; set; }

        public string Name { get; set; }

        public Color BackColour { get; set; }

        public Color BorderColour { get; set; }

        public double BorderThickness { get; set; }

        /// <summary>
        /// Expects the reader on the opening button tag and leaves it just past the matching
        /// closing tag; any other element name throws before anything is read.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "button")
            {
                throw new Exception("Unexpected Node");
            }

            // An empty <button/> is consumed without touching any property, so the object keeps
            // whatever values it already had.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            // Cleared before the loop because the tooltip only comes back through the default
            // branch; a button saved without one must not keep an earlier tooltip.
            Tooltip = null;
            // Each case must consume its whole element, since the loop only ends once the reader
            // reaches the closing button tag.
            while (reader.LocalName != "button")
            {
                switch (reader.LocalName)
                {
                    case "width":
                        Width = reader.ReadElementContentAsDouble();
                        break;

                    case "height":
                        Height = reader.ReadElementContentAsDouble();
                        break;

                    case "topmargin":
                        TopMargin = reader.ReadElementContentAsDouble();
                        break;

                    case "leftmargin":
                        LeftMargin = reader.ReadElementContentAsDouble();
                        break;

                    case "bottommargin":
                        BottomMargin = reader.ReadElementContentAsDouble();
                        break;

                    case "rightmargin":
                        RightMargin = reader.ReadElementContentAsDouble();
                        break;

                    case "borderthickness":
                        BorderThickness = reader.ReadElementContentAsDouble();
                        break;

                    case "action":
                        // Enum.Parse matches the member name written by Action.ToString() and
                        // throws on a name the enum does not define, which aborts the whole read.
                        Action = (DashboardTitleButtonAction)System.Enum.Parse(typeof(DashboardTitleButtonAction), reader.ReadElementContentAsString());
                        break;

                    case "dashaction":
                        DashboardAction = (DashboardTitleButtonDashboardAction)System.Enum.Parse(typeof(DashboardTitleButtonDashboardAction), reader.ReadElementContentAsString());
                        break;

                    case "keepratio":
                        // The value was written by bool.ToString(), so the text arriving here is
                        // "True" or "False".
                        KeepRatio = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "isimage":
                        IsImage = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "dashboardlabel":
                        Label.ReadXml(reader);
                        break;

                    case "linkto":
                        // Steps from <linkto> onto the range element inside it and reads that
                        // element; the second Read then moves past </linkto>. A result that is not
                        // a Range leaves LinkToRange null.
                        reader.Read();
                        LinkToRange = ReadUnknownElement(reader) as Range;
                        reader.Read();
                        break;

                    case "parameters":
                        // A fresh collection replaces the old one, so parameters that were set or
                        // read earlier are dropped rather than merged.
                        Outputs = new OutputParameterCollection();
                        Outputs.ReadXml(reader);
                        break;

                    case "itemaction":
                        ItemAction = reader.ReadElementContentAsString();
                        break;

                    case "name":
                        Name = reader.ReadElementContentAsString();
                        break;

                    case "backcolour":
                        // Colours travel as one signed ARGB int with alpha in the top byte; opaque
                        // red, for example, is written as -65536, and Color.FromArgb restores the
                        // same four channels.
                        BackColour = Color.FromArgb(reader.ReadElementContentAsInt());
                        break;

                    case "bordercolour":
                        BorderColour = Color.FromArgb(reader.ReadElementContentAsInt());
                        break;

                    case "image":
                        // The text is base64 of the PNG bytes produced by WriteXml; malformed text
                        // makes Convert.FromBase64String throw.
                        byte[] data = Convert.FromBase64String(reader.ReadElementContentAsString());
                        if (data != null)
                        {
                            using (MemoryStream ms = new MemoryStream(data))
                            using (Image loaded = System.Drawing.Image.FromStream(ms))
                            {
                                // GDI+ images built by Image.FromStream expect their stream to stay
                                // open, so a copy that owns its own pixels is kept instead.
                                Image = new Bitmap(loaded);
                            }
                        }
                        break;

                    default:
                        {
                            // Any other child goes to the generic reader. Only a variable named
                            // tooltip is kept, and everything else it returns is discarded; a
                            // tooltip whose variable is not an IVariable<string> also ends up null
                            // through the as cast.
                            IVariable var = ReadUnknownElement(reader) as IVariable;
                            if (var != null)
                            {
                                if (var.Name == "tooltip")
                                {
                                    Tooltip = var as IVariable<string>;
                                }
                            }
                        }
                        break;
                }
            }
            // Consumes the closing button tag, so the caller's reader sits on the next node.
            reader.Read();
        }

        /// <summary>
        /// Always writes the scalar, colour, label, parameter and action elements, while tooltip,
        /// linkto and image appear only when non-null; ReadXml copes with their absence because
        /// each is read only when its element is present.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("button");
            // Invariant culture keeps the decimal point fixed, so 2.5 is written as "2.5" rather
            // than "2,5" on machines with a comma separator, which matches what
            // ReadElementContentAsDouble parses.
            writer.WriteElementString("width", Width.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("height", Height.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("topmargin", TopMargin.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("leftmargin", LeftMargin.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("rightmargin", RightMargin.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("bottommargin", BottomMargin.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("borderthickness", BorderThickness.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("keepratio", KeepRatio.ToString());
            writer.WriteElementString("isimage", IsImage.ToString());
            writer.WriteElementString("itemaction", ItemAction);

            writer.WriteElementString("name", Name);
            writer.WriteElementString("backcolour", BackColour.ToArgb().ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("bordercolour", BorderColour.ToArgb().ToString(CultureInfo.InvariantCulture));
            if (Tooltip != null)
            {
                // The variable writes itself under the name tooltip, the same name ReadXml's
                // default branch checks for.
                Tooltip.WriteXml(writer, "tooltip");
            }
            Label.WriteXml(writer);

            if (LinkToRange != null)
            {
                // Wrapping the range in linkto lets ReadXml recognise it by name before handing
                // the inner element to ReadUnknownElement.
                writer.WriteStartElement("linkto");
                Workbook.WriteRangeElement(writer, LinkToRange, false);
                writer.WriteEndElement();
            }
            this.Outputs.WriteXml(writer);

            writer.WriteElementString("action", Action.ToString());
            writer.WriteElementString("dashaction", DashboardAction.ToString());

            if (Image != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // Saved as PNG whatever format the image came from, so ReadXml always decodes
                    // PNG bytes.
                    Image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

                    writer.WriteElementString("image", Convert.ToBase64String(ms.ToArray()));
                }
            }

            writer.WriteEndElement();
        }
	}


    public class DashboardTitleButtonCollection : SerialisableObjectCollection<DashboardTitleButton>
    {
        public DashboardTitleButtonCollection()
            : base("buttons")
        {
        }
    }
}
