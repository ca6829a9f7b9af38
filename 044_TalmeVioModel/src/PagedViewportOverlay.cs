/*
 * Models an overlay shown on a paged viewport and its XML form. The overlay has margins,
 * alignment, size, an image or image range, a label, a tooltip, a link range, output parameters, a
 * target viewport and an action. ReadXml and WriteXml mirror each other over the "overlay"
 * element, and on read each child is dispatched by name, so children may come in any order.
 * Numbers are written in invariant culture, enums by name and the image as base64 PNG.
 * OutputParameter pairs a target Range with a variable, and it and the overlays are stored in
 * serialisable collections.
 */
using System;
using System.Xml;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model {
    public class PagedViewportOverlay : SerialisableObject {
        public double LeftMargin { get; set; }

        public double TopMargin { get; set; }

        public double RightMargin { get; set; }

        public double BottomMargin { get; set; }

        public PagedViewportOverlayHorizontalAlignment HAlignment { get; set; }

        public PagedViewportOverlayVerticalAlignment VAlignment { get; set; }
        
        /// <summary>
        /// The setter is private: ReadXml fills this one instance in place instead of replacing it.
        /// </summary>
        public DashboardLabel Label { get; private set; }

        public string Name { get; set; }

        public IVariable<string> Tooltip { get; set; }
        /// <summary>
        /// WriteXml never writes this and ReadXml never reads it, so an overlay keeps the Guid
        /// given by its constructor, and a reloaded overlay gets a new one.
        /// </summary>
        public Guid Guid { get; set; }

        public PagedViewportOverlay() {
            // Defaults to an image overlay, so XML without an "isimage" element yields IsImage
            // true.
            IsImage = true;
            Label = new DashboardLabel();
            Outputs = new OutputParameterCollection();
            Guid = Guid.NewGuid();
        }

        public OutputParameterCollection Outputs { get; private set; }

        public Guid ViewportGuid { get; set; }

        public PagedViewportOverlayAction Action { get; set; }

        public Image Image { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public bool KeepRatio { get; set; }
        
        public bool IsImage { get; set; }

        public bool IsImageRange { get; set; }

        public Range ImageRange { get; set; }

        public Range LinkToRange { get; set; }

        public override void ReadXml(XmlReader reader) {
            // Expects the reader on the overlay start tag. An empty element is stepped over, and
            // all properties keep their current values.
            if (reader.LocalName != "overlay") throw new Exception("Unexpected Node");
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.Read();
            // Cleared before reading, so the tooltip ends up null unless the XML holds one.
            Tooltip = null;

            // A "continue" restarts this loop. The default case's "break" leaves only the switch,
            // so the loop goes on either way and stops only at the overlay end tag.
            while (true) {
                switch (reader.LocalName) {
                    case "overlay": reader.Read(); return;
                    case "top": TopMargin = reader.ReadElementContentAsDouble(); continue;
                    case "left": LeftMargin = reader.ReadElementContentAsDouble(); continue;
                    case "bottom": BottomMargin = reader.ReadElementContentAsDouble(); continue;
                    case "right": RightMargin = reader.ReadElementContentAsDouble(); continue;
                    case "width": Width = reader.ReadElementContentAsDouble(); continue;
                    case "height": Height = reader.ReadElementContentAsDouble(); continue;
                    case "viewportguid": ViewportGuid = Guid.Parse(reader.ReadElementContentAsString()); continue;
                    // Enum.Parse is case-sensitive here and throws ArgumentException for an
                    // unknown name. The halign and valign cases behave the same.
                    case "action": Action = (PagedViewportOverlayAction)System.Enum.Parse(typeof(PagedViewportOverlayAction), reader.ReadElementContentAsString()); continue;
                    case "halign": HAlignment = (PagedViewportOverlayHorizontalAlignment)System.Enum.Parse(typeof(PagedViewportOverlayHorizontalAlignment), reader.ReadElementContentAsString()); continue;
                    case "valign": VAlignment = (PagedViewportOverlayVerticalAlignment)System.Enum.Parse(typeof(PagedViewportOverlayVerticalAlignment), reader.ReadElementContentAsString()); continue;
                    case "keepratio": KeepRatio = IsTrue(reader.ReadElementContentAsString()); continue;
                    case "isimage": IsImage = IsTrue(reader.ReadElementContentAsString()); continue;
                    case "isimagerange": IsImageRange = IsTrue(reader.ReadElementContentAsString()); continue;
                    // Reads into the existing Label, so a second dashboardlabel element changes
                    // that same object.
                    case "dashboardlabel":  Label.ReadXml(reader); continue;

                    // The first Read enters the wrapper element, ReadUnknownElement reads the
                    // range inside, and the second Read steps over the wrapper's end tag. This
                    // mirrors WriteXml, which puts WriteRangeElement inside a wrapper. Anything
                    // that is not a Range becomes null.
                    case "linkto": reader.Read(); LinkToRange = ReadUnknownElement(reader) as Range; reader.Read(); continue;
                    case "imagerange": reader.Read(); ImageRange = ReadUnknownElement(reader) as Range; reader.Read(); continue;
                    // A fresh collection replaces the old one, so entries that were there before
                    // are dropped.
                    case "parameters": Outputs = new OutputParameterCollection(); Outputs.ReadXml(reader); continue;
                    case "image":
                        // The decoded bytes are copied into a new Bitmap. An image loaded with
                        // Image.FromStream needs its stream kept open, and the copy lets both the
                        // stream and the loaded image be disposed.
                        byte[] bytes = Convert.FromBase64String(reader.ReadElementContentAsString());
                        if (bytes == null) continue;
                        using (MemoryStream stream = new MemoryStream(bytes))
                        using (Image loaded = Image.FromStream(stream))
                            Image = new Bitmap(loaded);
                        continue;

                    case "name": Name = reader.ReadElementContentAsString(); continue;
                    default:
                        // Any other element is read as a variable. Only one named "tooltip" is
                        // kept, and any other variable is discarded.
                        IVariable variable = ReadUnknownElement(reader) as IVariable;
                        if (variable != null) {
                            if (variable.Name == "tooltip") {
                                Tooltip = variable as IVariable<string>;
                            }
                        }
                        break;
                }
            }
        }

        public override void WriteXml(XmlWriter writer) {
            writer.WriteStartElement("overlay");

            // Invariant culture keeps the decimal point a dot, as in "0.5" and never "0,5", which
            // ReadElementContentAsDouble needs to parse it back.
            writer.WriteElementString("top", TopMargin.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("left", LeftMargin.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("right", RightMargin.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("bottom", BottomMargin.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("halign", HAlignment.ToString());
            writer.WriteElementString("valign", VAlignment.ToString());
            writer.WriteElementString("width", Width.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("height", Height.ToString(CultureInfo.InvariantCulture));
            // bool.ToString writes "True" or "False", and ReadXml turns these back into booleans
            // through IsTrue.
            writer.WriteElementString("keepratio", KeepRatio.ToString());
            writer.WriteElementString("isimage", IsImage.ToString());
            writer.WriteElementString("isimagerange", IsImageRange.ToString());

            // Optional parts are left out when null, and ReadXml then leaves those properties
            // unset.
            if (ImageRange != null) {
                writer.WriteStartElement("imagerange"); Workbook.WriteRangeElement(writer, ImageRange, false); writer.WriteEndElement();
            }
            writer.WriteElementString("name", Name);
            if (Tooltip != null) {
                Tooltip.WriteXml(writer, "tooltip");
            }
            Label.WriteXml(writer);
            
            if (LinkToRange != null) {
                writer.WriteStartElement("linkto"); Workbook.WriteRangeElement(writer, LinkToRange, false); writer.WriteEndElement();
            }
            // Written under "parameters", the element name that ReadXml's "parameters" case
            // expects.
            Outputs.WriteXml(writer);
            writer.WriteElementString("viewportguid", ViewportGuid.ToString());
            writer.WriteElementString("action", Action.ToString());
            if (Image != null) {
                using (MemoryStream stream = new MemoryStream()) {
                    // Always stored as PNG, whatever format the image was first loaded in.
                    Image.Save(stream, ImageFormat.Png);
                    writer.WriteElementString("image", Convert.ToBase64String(stream.ToArray()));
                }
            }
            
            writer.WriteEndElement();
        }
    }

    public class OutputParameterCollection : SerialisableObjectCollection<OutputParameter> {
        public OutputParameterCollection() : base("parameters") { }
    }

    public class PagedViewportOverlayCollection : SerialisableObjectCollection<PagedViewportOverlay> {
        public PagedViewportOverlayCollection() : base("overlays") { }
    }

    /// <summary>
    /// Pairs a target Range with a variable value; both may be null and are then left out of the
    /// XML.
    /// </summary>
    public class OutputParameter : SerialisableObject {
        public OutputParameter() { }

        public OutputParameter(Range rng, IVariable val) {
            Range = rng;
            Value = val;
        }

        public Range Range { get; set; }

        public IVariable Value { get; set; }

        /// <summary>
        /// "target" uses the same wrapper handling as "linkto". Any other element is read as a
        /// variable, and when there are several the last one wins.
        /// </summary>
        public override void ReadXml(XmlReader reader) {
            if (reader.LocalName != "parameter") throw new Exception("Unexpected Node");
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.Read();
            while (true) {
                switch (reader.LocalName) {
                    case "parameter": reader.Read(); return;
                    case "target": reader.Read(); Range = ReadUnknownElement(reader) as Range; reader.Read(); continue;
                    default:
                        IVariable element = ReadUnknownElement(reader) as IVariable;
                        if (element != null) Value = element;
                        break;
                }
            }
        }

        public override void WriteXml(XmlWriter writer) {
            writer.WriteStartElement("parameter");
            if (Range != null) {
                writer.WriteStartElement("target");
                Workbook.WriteRangeElement(writer, Range, false);
                writer.WriteEndElement();
            }
            // Written with the name "value", but ReadXml accepts a variable under any name.
            if (Value != null) Value.WriteXml(writer, "value");
            writer.WriteEndElement();
        }
    }
}
