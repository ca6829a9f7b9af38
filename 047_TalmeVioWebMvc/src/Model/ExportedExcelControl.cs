using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using System.Xml;
using TalmeVio.Xml.Serialization;
using System.Drawing;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Base class for a floating control that saves itself as one XML element named by the
    /// subclass. Subclasses add their own attributes and child elements through the abstract hooks
    /// at the end.
    /// </summary>
    public abstract class ExportedExcelControl : SerialisableObject, IFloatingWebObject, IFloatingObject
    {
        private readonly String m_XmlElementName;

        public ExportedExcelControl(String XmlElementName)
        {
            // The same name is used by both WriteXml and ReadXml. It must match the name of the
            // element being read, or ReadXml throws.
            m_XmlElementName = XmlElementName;
            // These defaults apply when the XML omits the matching elements. A control without
            // "enabled", "visible" or "print" stays enabled, visible and printable.
            this.Enabled = true;
            this.Visible = true;
            this.PrintObject = true;
        }


        public String Name { get; set; }

        public String AltText { get; set; }

        /// <summary>
        /// Gets or Sets the top-left cell address of the cell in the spreadsheet
        /// that contains the independent row that is to hold this control
        /// </summary>
        public String TopLeftCellAddress { get; set; }

        /// <summary>
        /// Gets or sets if the COntrol should be Visible
        /// </summary>
        public Boolean Visible { get; set; }

        /// <summary>
        /// Background Colour to use with this Control
        /// </summary>
        public System.Drawing.Color BackColour { get; set; }

        /// <summary>
        /// Foreground colour to use with this control
        /// </summary>
        public System.Drawing.Color ForeColour { get; set; }

        /// <summary>
        /// The Font name to use with this control
        /// </summary>
        public String FontName { get; set; }

        /// <summary>
        /// The Font Size to use with this Control
        /// </summary>
        public double FontSize { get; set; }

        /// <summary>
        /// Controls display of the font in Bold
        /// </summary>
        public Boolean FontBold { get; set; }

        /// <summary>
        /// Controls the display of the font in Italic
        /// </summary>
        public Boolean FontItalic { get; set; }

        /// <summary>
        /// Controls the placement of underlines on this control
        /// </summary>
        public Boolean FontUnderline { get; set; }

        /// <summary>
        /// Position of the Floating Object in Points from the left edge of the spreadsheet
        /// </summary>
        public float Left { get; set; }

        /// <summary>
        /// Position of the Floating Object in Points from the Top of the sheet
        /// </summary>
        public float Top { get; set; }

        /// <summary>
        /// Height of the Floating Object in points.
        /// </summary>
        public float Height { get; set; }

        /// <summary>
        /// Width of the Floating Object in points
        /// </summary>
        public float Width { get; set; }

        /// <summary>
        /// Order of the object in Z co-ordinate space
        /// </summary>
        public int ZIndex { get; set; }

        /// <summary>
        /// Gets or sets if the floating object is to be hidden
        /// </summary>
        public Boolean Hidden { get; set; }

        /// <summary>
        /// Returns top left overlaps
        /// </summary>
        public FloatingObjectPlacement Placement { get; set; }

        /// <summary>
        /// Gets or Sets whether the Floating Object is to be printed
        /// </summary>
        public Boolean PrintObject { get; set; }

        /// <summary>
        /// Disables or enables the control
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the name of the floating object inside the target spreadsheet
        /// </summary>
        public String AssociatedShapeName { get; set; }

        /// <summary>
        /// Gets or Sets the location of the cells that this control is associated with.
        /// </summary>
        public Rectangle AssociatedRectangle { get; set; }

        public RectangleF BoundingRectangle { get; set; }

        private Dictionary<string, string> m_ClientEvents = null;

        /// <summary>
        /// Gets event registered Collection
        /// </summary>
        public Dictionary<string, string> ClientEvents 
        {
            get { 
                // Created lazily, so controls with no events never allocate a dictionary.
                if (m_ClientEvents == null) 
                {
                    m_ClientEvents = new Dictionary<string, string>();
                }
              
                return m_ClientEvents;
        }
        }
        
        /// <summary>
        /// Gets if the control has client events
        /// </summary>
        public bool HasClientEvents 
        {
            // Reads the field directly, because going through ClientEvents would create an empty
            // dictionary as a side effect.
            get{ return m_ClientEvents!= null && m_ClientEvents.Count > 0; } 
        }
        
        #region ISerialisable Members

        /// <summary>
        /// The reader must be positioned on this control's own start element. On return, the reader
        /// has moved past the matching end element.
        /// </summary>
        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != m_XmlElementName)
            {
                throw new Exception("Unexpected Node");
            }

            // An empty element leaves its attributes unread, so ReadXmlAttribute is never called
            // for it. The defaults from the constructor are kept.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            // Attributes are read before any child element. MoveToNextAttribute leaves the reader
            // on an attribute, and the Read that follows moves it on to the content.
            while (reader.MoveToNextAttribute())
            {
                ReadXmlAttribute(reader);
            }

            reader.Read();

            // The loop stops at the first node whose local name equals the control's element name.
            // A child element with that same name would end the read early.
            while (!(reader.LocalName == m_XmlElementName))
            {
                // Each ReadElementContentAs call consumes one whole child element and moves the
                // reader forward. Any subclass handler reached through ReadXmlElement must also
                // move the reader, or this loop never ends.
                switch (reader.LocalName)
                {
                    case "name":
                        this.Name = reader.ReadElementContentAsString();
                        break;

                    case "height":
                        this.Height = reader.ReadElementContentAsFloat();
                        break;

                    case "width":
                        this.Width = reader.ReadElementContentAsFloat();
                        break;

                    case "top":
                        this.Top = reader.ReadElementContentAsFloat();
                        break;

                    case "left":
                        this.Left = reader.ReadElementContentAsFloat();
                        break;

                    case "zindex":
                        this.ZIndex = reader.ReadElementContentAsInt();
                        break;

                    case "placement":
                        // The placement is stored as its integer enum value, matching how WriteXml
                        // writes it.
                        this.Placement = (FloatingObjectPlacement)reader.ReadElementContentAsInt();
                        break;

                    case "print":
                        this.PrintObject = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "associatedrange":
                        ((IFloatingObject)this).ReadAssociatedRectangle(reader);
                        break;

                    case "althtml":
                        this.AltText = reader.ReadElementContentAsString();
                        break;

                    case "topleftcell":
                        this.TopLeftCellAddress = reader.ReadElementContentAsString();
                        break;

                    case "visible":
                        this.Visible = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "backcolor":
                        // Colours are stored as OLE colour integers. WriteXml writes them with
                        // ColorTranslator.ToOle.
                        this.BackColour = System.Drawing.ColorTranslator.FromOle(reader.ReadElementContentAsInt());
                        break;

                    case "forecolor":
                        this.ForeColour = ColorTranslator.FromOle(reader.ReadElementContentAsInt());
                        break;

                    case "font":
                        this.FontName = reader.ReadElementContentAsString();
                        break;

                    case "fontsize":
                        this.FontSize = reader.ReadElementContentAsDouble();
                        break;

                    case "fontbold":
                        this.FontBold = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "fontitalic":
                        this.FontItalic = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "fontunderline":
                        this.FontUnderline = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "enabled":
                        this.Enabled = IsTrue(reader.ReadElementContentAsString());
                        break;
                    // Unknown child elements are handed to the subclass, which must consume them.
                    default:
                        this.ReadXmlElement(reader);
                        break;
                }
            }

            // Consumes the control's end element.
            reader.Read();

        }

        /// <summary>
        /// The common child elements are written first and the subclass elements follow. ReadXml
        /// does not depend on this order.
        /// </summary>
        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement(m_XmlElementName);
            this.WriteXmlAttributes(writer);
            writer.WriteElementString("name", this.Name);

            // Numbers are written in the invariant culture so that the XML float readers accept
            // them whatever the server locale.
            writer.WriteElementString("height", this.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("width", this.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("top", this.Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("left", this.Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("zindex", this.ZIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Written as an integer so that ReadXml can cast it straight back to the enum.
            writer.WriteElementString("placement", System.Convert.ToInt32(this.Placement).ToString());
            writer.WriteElementString("print", BoolToString(this.PrintObject));
            ((IFloatingObject)this).WriteAssociatedRectangle(writer);
            writer.WriteElementString("althtml", this.AltText);
            writer.WriteElementString("topleftcell", this.TopLeftCellAddress);

            writer.WriteElementString("visible", BoolToString(this.Visible));

            // The colour is written as an OLE integer. Its alpha channel is not preserved.
            writer.WriteElementString("backcolor", System.Drawing.ColorTranslator.ToOle(this.BackColour).ToString());
            writer.WriteElementString("forecolor", System.Drawing.ColorTranslator.ToOle(this.ForeColour).ToString());
            writer.WriteElementString("font", this.FontName);
            writer.WriteElementString("fontsize", this.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("fontbold", BoolToString(this.FontBold));
            writer.WriteElementString("fontitalic", BoolToString(this.FontItalic));
            writer.WriteElementString("fontunderline", BoolToString(this.FontUnderline));
            writer.WriteElementString("enabled", BoolToString(this.Enabled));


            this.WriteXmlElements(writer);

            writer.WriteEndElement();
        }

        protected abstract void ReadXmlAttribute(XmlReader reader);

        protected abstract void ReadXmlElement(XmlReader reader);

        protected abstract void WriteXmlAttributes(XmlWriter writer);

        protected abstract void WriteXmlElements(XmlWriter writer);

        #endregion
    }
}
