/*
 * Holds one task pane's type, visibility, colour, dock position and size, and saves them as
 * attributes of a single taskpaneinfo XML element. ReadXml must be called with the reader on that
 * element's start tag. It fills the properties from the attributes and leaves the reader on the
 * node after the element.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Xml;
using TalmeVio.Excel.Extensions;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Excel.Model.Settings
{
    public class TaskPaneInfo : SerialisableObject
    {
        #region Properties

        public string Type { get; set; }

        public bool Visible { get; set; }

        public Color BackColor { get; set; }

        public DockPositions DockPosition { get; set; }

        public Size Size { get; set; }

        #endregion

        #region Serialisation / Deserialisation

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("taskpaneinfo");
            writer.WriteAttributeString("type", Type);
            writer.WriteAttributeString("visible", BoolToString(Visible));
            // ColorTranslator writes a known colour by name and any other colour as an HTML hex
            // string, and FromHtml in ReadXml accepts both forms.
            writer.WriteAttributeString("backcolor", ColorTranslator.ToHtml(BackColor));
            // The enum is stored as its number in invariant culture, which matches the invariant
            // int.Parse used when reading.
            writer.WriteAttributeString("dock", ((int) DockPosition).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("size", Size.ToXmlString());

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "taskpaneinfo")
                throw new Exception("Unexpected Node");

            // This is captured before moving to the attributes, because once the reader sits on an
            // attribute node IsEmptyElement no longer describes the element.
            bool emptyNode = reader.IsEmptyElement;
            // Unknown attributes are ignored, and a missing attribute leaves its property
            // unchanged.
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "type":
                        Type = reader.Value;
                        break;

                    case "visible":
                        Visible = IsTrue(reader.Value);
                        break;

                    case "backcolor":
                        BackColor = ColorTranslator.FromHtml(reader.Value);
                        break;

                    case "dock":
                        DockPosition = (DockPositions) int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "size":
                        Size = reader.Value.SizeFromXmlString();
                        break;
                }
            }

            if (emptyNode)
            {
                reader.Read();
                return;
            }

            reader.Read(); // Move off the parent node.
            // Skip passes over each child node or whole child subtree until the reader reaches the
            // closing taskpaneinfo tag.
            while (reader.LocalName != "taskpaneinfo")
            {
                reader.Skip();
            } // Move up to the end node.
            reader.Read(); // Move onto the next node.
        }

        #endregion
    }
}
