/*
 * Describes one level of a hierarchy: its caption, level type, sort order, the field names that
 * supply member keys and captions, and its member properties. It is stored as a level element
 * whose scalar values are attributes, with the enums as integers. A nested memberproperties
 * element is read into the existing Properties collection.
 */
using System;
using System.Diagnostics;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    [DebuggerDisplay("{Caption}")]
    public class Level : SerialisableObject
    {
        public Level()
        {
            this.Properties = new MemberPropertyCollection();
        }

        public string Caption { get; set; }
        public LevelTypes Type { get; set; }
        public LevelSortOrders SortOrder { get; set; }
        /// <summary>
        /// KeyField and CaptionField hold field names as plain text; nothing here checks them
        /// against a table's fields.
        /// </summary>
        public string KeyField { get; set; }
        public string CaptionField { get; set; }

        public MemberPropertyCollection Properties { get; private set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("level");
            writer.WriteAttributeString("caption", Caption);
            // Enums are written as integers; for example, Month is written as "4". The numbers in
            // LevelTypes and LevelSortOrders must therefore stay fixed for stored documents.
            writer.WriteAttributeString("type", ((Int32)Type).ToString());
            writer.WriteAttributeString("sortorder", ((Int32)SortOrder).ToString());
            writer.WriteAttributeString("keyfield", KeyField);
            writer.WriteAttributeString("captionfield", CaptionField);
            this.Properties.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "level") throw new Exception("Unexpected Node");

            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "caption":
                        Caption = reader.Value;
                        break;
                    case "type":
                        // The cast does not validate, so type="9" yields an undefined LevelTypes
                        // value, while non-numeric text makes Convert.ToInt32 throw
                        // FormatException.
                        Type = (LevelTypes)Convert.ToInt32(reader.Value);
                        break;
                    case "sortorder":
                        SortOrder = (LevelSortOrders)Convert.ToInt32(reader.Value);
                        break;
                    case "keyfield":
                        KeyField = reader.Value;
                        break;
                    case "captionfield":
                        CaptionField = reader.Value;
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
                // Only memberproperties is read; any other child element is skipped with its
                // content, and the level end tag ends the loop.
                switch (reader.LocalName)
                {
                    case "level":
                        reader.Read();
                        return;

                    case "memberproperties":
                        this.Properties.ReadXml(reader);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        public enum LevelSortOrders
        {
            None = 0,
            Name = 1,
            Key = 2
        }

        public enum LevelTypes
        {
            None = 0,
            All = 1,
            Year = 2,
            Quarter = 3,
            Month = 4,
            Day = 5
        }
    }
}
