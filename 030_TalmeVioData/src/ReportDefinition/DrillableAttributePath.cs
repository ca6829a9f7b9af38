/*
 * Describes a path as an ordered collection of drillable attributes, written as a
 * drilableAttributePath element that contains the drilableAttributes collection. Several paths are
 * held in a drilableAttributePathCollection. Reading replaces the current attributes and skips
 * unknown children.
 */
using TalmeVio.Xml.Serialization;
using System;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
    public class DrillableAttributePathCollection : SerialisableObjectCollection<DrillableAttributePath>
    {
        public DrillableAttributePathCollection()
            : base("drilableAttributePaths")
        {
        }
    }

    public class DrillableAttributePath : SerialisableObject
    {
        public DrillableAttributePath()
        {
            Attributes = new DrillableAttributeCollection();
        }

        public DrillableAttributeCollection Attributes { get; private set; }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "drilableAttributePath") throw new Exception("Unexpected Node");

            // Cleared before the empty-element check, so reading an empty path leaves no
            // attributes from an earlier state.
            Attributes.Clear();

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }


            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    // Reached on the end tag; reading past it leaves the reader on whatever
                    // follows this path.
                    case "drilableAttributePath":
                        reader.Read();
                        return;
                    case "drilableAttributes":
                        Attributes.ReadXml(reader);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("drilableAttributePath");
            Attributes.WriteXml(writer);
            writer.WriteEndElement();
        }
    }
}
