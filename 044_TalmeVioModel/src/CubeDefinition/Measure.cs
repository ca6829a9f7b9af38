/*
 * Holds one stored measure: its caption, the source field name, the aggregation to apply, a format
 * string and visibility. It is stored as a single measure element made only of attributes. ReadXml
 * sets whichever attributes are present and skips any child content up to the measure end tag.
 */
using System;
using System.Diagnostics;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    [DebuggerDisplay("{Caption}")]
    public class Measure : SerialisableObject
    {
        public Measure()
        {
            // Visible defaults to true, so an element without a visible attribute reads back as
            // visible.
            this.Visible = true;
        }

        public string Caption { get; set; }
        public string Field { get; set; }

        public AggregateTypes AggregateType { get; set; }
        public string FormatString { get; set; }
        public bool Visible { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("measure");
            writer.WriteAttributeString("caption", Caption);
            writer.WriteAttributeString("field", Field);
            // AggregateType is stored by its integer value, so the numbering of AggregateTypes
            // must stay stable for stored documents to read back the same.
            writer.WriteAttributeString("aggregatetype", ((Int32)AggregateType).ToString());
            writer.WriteAttributeString("formatstring", FormatString);
            writer.WriteAttributeString("visible", BoolToString(Visible));
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "measure") throw new Exception("Unexpected Node");

            // IsEmptyElement must be read on the element node, before MoveToNextAttribute moves
            // off it.
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "caption":
                        Caption = reader.Value;
                        break;
                    case "field":
                        Field = reader.Value;
                        break;
                    case "aggregatetype":
                        // A non-numeric attribute throws FormatException, and the cast accepts any
                        // integer, even one with no named AggregateTypes member.
                        AggregateType = (AggregateTypes)Convert.ToInt32(reader.Value);
                        break;
                    case "formatstring":
                        FormatString = reader.Value;
                        break;
                    case "visible":
                        Visible = SerialisableObject.IsTrue(reader.Value);
                        break;
                }
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "measure":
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
