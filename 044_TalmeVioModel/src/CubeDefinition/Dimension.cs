/*
 * Describes one cube dimension (its caption, its type and whether missing members are created)
 * together with its hierarchies. It is stored as a dimension element with those values as
 * attributes and a nested hierarchies element. ReadXml fills the existing Hierarchies collection
 * and skips any other child element.
 */
using System;
using System.Diagnostics;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    [DebuggerDisplay("{Caption}")]
    public class Dimension : SerialisableObject
    {
        public Dimension()
        {
            this.Hierarchies = new HierarchyCollection();
        }

        public string Caption { get; set; }
        public DimensionTypes DimensionType { get; set; }
        public bool CreateMissingMembers { get; set; }

        public HierarchyCollection Hierarchies { get; private set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dimension");
            writer.WriteAttributeString("caption", Caption);
            // The type is stored as its integer value, so renumbering DimensionTypes would change
            // what stored documents mean.
            writer.WriteAttributeString("type", ((Int32)DimensionType).ToString());
            writer.WriteAttributeString("createmissingmembers", BoolToString(CreateMissingMembers));
            this.Hierarchies.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "dimension") throw new Exception("Unexpected Node");

            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "caption":
                        Caption = reader.Value;
                        break;
                    case "type":
                        // Convert.ToInt32 throws on non-numeric text, and the cast accepts any
                        // integer, so type="5" yields an undefined DimensionTypes value rather
                        // than an error.
                        DimensionType = (DimensionTypes)Convert.ToInt32(reader.Value);
                        break;
                    case "createmissingmembers":
                        // CreateMissingMembers stays false when the attribute is absent.
                        CreateMissingMembers = SerialisableObject.IsTrue(reader.Value);
                        break;
                }
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();

            // Runs until the dimension end tag, and the end-tag Read leaves the reader on the next
            // node for the caller.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "dimension":
                        reader.Read();
                        return;

                    case "hierarchies":
                        this.Hierarchies.ReadXml(reader);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        public enum DimensionTypes
        {
            None = 0,
            Time = 1
        }
    }
}
