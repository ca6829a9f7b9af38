/*
 * Holds one calculated measure of a cube definition (caption, MDX expression, non-empty behavior,
 * format string and visibility) and stores it as a single calculatedmeasure element made only of
 * attributes. WriteXml emits every attribute. ReadXml sets whichever attributes are present,
 * leaves the others at their current values, and then steps past any child content to the end tag.
 */
using System;
using System.Diagnostics;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    [DebuggerDisplay("{Caption}")]
    public class CalculatedMeasure : SerialisableObject
    {
        public CalculatedMeasure()
        {
            // Visible starts as true, so a calculatedmeasure element without a visible attribute
            // reads back as visible.
            this.Visible = true;
        }
        public string Caption { get; set; }
        public string Mdx { get; set; }

        public string NonEmptyBehavior { get; set; }
        public string FormatString { get; set; }
        public bool Visible { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("calculatedmeasure");
            writer.WriteAttributeString("caption", Caption);
            writer.WriteAttributeString("mdx", Mdx);
            writer.WriteAttributeString("nonemptybehavior", NonEmptyBehavior);
            writer.WriteAttributeString("formatstring", FormatString);
            // BoolToString here and IsTrue in ReadXml must agree on the text form, or visibility
            // will not round-trip.
            writer.WriteAttributeString("visible", BoolToString(Visible));
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "calculatedmeasure") throw new Exception("Unexpected Node");

            // IsEmptyElement only means something while the reader sits on the element node, so it
            // is captured before MoveToNextAttribute moves onto the attributes.
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "caption":
                        Caption = reader.Value;
                        break;
                    case "mdx":
                        Mdx = reader.Value;
                        break;
                    case "nonemptybehavior":
                        NonEmptyBehavior = reader.Value;
                        break;
                    case "formatstring":
                        FormatString = reader.Value;
                        break;
                    case "visible":
                        Visible = SerialisableObject.IsTrue(reader.Value);
                        break;
                }
            // A self-closing element has no end tag, so one Read from the attribute position
            // leaves the reader on the following node.
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();

            // Loops until the reader reaches this element's end tag, skipping unknown children
            // whole; the final Read leaves the reader after the end tag, which is where the
            // caller's loop expects it.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "calculatedmeasure":
                        reader.Read();
                        return;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
