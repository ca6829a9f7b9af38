/*
 * Holds one drillable attribute as a unique name, stored in the uniqueName attribute of a
 * drilableAttribute element. A collection of these is written under a drilableAttributes node, and
 * any child content of an attribute element is skipped on read.
 */
using TalmeVio.Xml.Serialization;
using System.Diagnostics;
using System;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
    public class DrillableAttributeCollection : SerialisableObjectCollection<DrillableAttribute>
    {
        public DrillableAttributeCollection()
            : base("drilableAttributes")
        {
        }
    }

    [DebuggerDisplay("{UniqueName}")]
    public class DrillableAttribute : SerialisableObject
    {
        public string UniqueName { get; set; }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "drilableAttribute") throw new Exception("Unexpected Node");

            // Captured before the attribute walk, because once the reader sits on an attribute
            // IsEmptyElement no longer describes the element.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "uniqueName")
                {
                    UniqueName = reader.Value;
                }
            }

            if (isEmpty)
            {
                reader.Read();
                return;
            }

            // From the attribute position this moves into the element's content; children are
            // skipped until the end tag is met.
            reader.Read();

            while (true)
            {
                if (reader.LocalName == "drilableAttribute")
                {
                    reader.Read();
                    return;
                }

                reader.Skip();
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("drilableAttribute");
            writer.WriteAttributeString("uniqueName", UniqueName);
            writer.WriteEndElement();
        }
    }
}
