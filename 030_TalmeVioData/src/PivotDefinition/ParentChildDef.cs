/*
 * Holds the column names for a parent-child hierarchy's key, description, parent key, account
 * type, custom rollup and unary operator fields, and round-trips them as attributes of one
 * "parentchilddef" XML element. ReadXml expects the reader on that element's start tag and leaves
 * it on the node after the element, so an enclosing reader can carry on.
 */
using System;
using System.Xml;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.PivotDefinition
{
    public class ParentChildDef : SerialisableObject
    {
        public string KeyField { get; set; }
        public string DescriptionField { get; set; }
        public string ParentKeyField { get; set; }
        public string AccountTypeField { get; set; }
        public string CustomRollupField { get; set; }
        public string UnaryOperatorField { get; set; }

        /// <summary>
        /// Only attributes are written, so ReadXml has no child content to restore.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("parentchilddef");
            {
                writer.WriteAttributeString("key", KeyField);
                writer.WriteAttributeString("desc", DescriptionField);
                writer.WriteAttributeString("parent", ParentKeyField);
                writer.WriteAttributeString("type", AccountTypeField);
                writer.WriteAttributeString("custom", CustomRollupField);
                writer.WriteAttributeString("operator", UnaryOperatorField);
            }
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "parentchilddef")
                throw new Exception("Unexpected Node");

            // Taken before the attribute loop, since IsEmptyElement reports false once the reader
            // sits on an attribute.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                // Attributes not named here are ignored, leaving the matching property unchanged.
                switch (reader.Name)
                {
                    case "key":
                        KeyField = reader.Value;
                        break;
                    case "desc":
                        DescriptionField = reader.Value;
                        break;
                    case "parent":
                        ParentKeyField = reader.Value;
                        break;
                    case "type":
                        AccountTypeField = reader.Value;
                        break;
                    case "custom":
                        CustomRollupField = reader.Value;
                        break;
                    case "operator":
                        UnaryOperatorField = reader.Value;
                        break;
                }
            }

            if (isEmpty)
            {
                // A self-closing element has no end tag, so one Read moves past it.
                reader.Read();
                return;
            }

            reader.Read();
            // Child nodes carry nothing for this type and are skipped up to the end tag, which the
            // final Read consumes.
            while (reader.LocalName != "parentchilddef")
            {
                reader.Skip();
            }
            reader.Read();
        }
    }
}
