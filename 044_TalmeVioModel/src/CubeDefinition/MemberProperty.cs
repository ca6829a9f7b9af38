/*
 * Pairs a caption with a field name for one member property and stores the pair as attributes of a
 * memberproperty element. ReadXml takes whichever of the two attributes are present, leaves the
 * other unchanged, and skips any child content up to the end tag.
 */
using System;
using System.Diagnostics;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    [DebuggerDisplay("{Caption}")]
    public class MemberProperty : SerialisableObject
    {
        public string Caption { get; set; }
        public string Field { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("memberproperty");
            writer.WriteAttributeString("caption", Caption);
            writer.WriteAttributeString("field", Field);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "memberproperty") throw new Exception("Unexpected Node");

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
                }
            // A self-closing element has no end tag, so a single Read moves past it and the method
            // returns early.
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();

            while (true)
            {
                // Waits for the memberproperty end tag, skipping anything else, then reads past
                // it.
                switch (reader.LocalName)
                {
                    case "memberproperty":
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
