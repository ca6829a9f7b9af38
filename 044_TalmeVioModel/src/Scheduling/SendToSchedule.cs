/*
 * Describes a scheduled send with an id, a path, a name and a CRON expression, stored as a
 * sendtoschedule element of plain text children that are read back by name.
 */
using TalmeVio.Xml.Serialization;
using System;
using System.Xml;

namespace TalmeVio.Model.Scheduling
{
    public class SendToSchedule : SerialisableObject, IGuidObject
    {
        public SendToSchedule()
        {
            // A new instance gets a fresh GUID, which the id element replaces when the object is
            // read from XML.
            Guid = Guid.NewGuid();
            // Clear is virtual and called from the constructor, so an override runs before the
            // derived class's own constructor body.
            Clear();
        }

        /// <summary>
        /// Empty here; derived classes can reset their own state in it.
        /// </summary>
        public virtual void Clear()
        {
        }

        public Guid Guid { get; set; } 
        
        public string Path { get; set; }
        public string Name { get; set; }
        public string CRON { get; set; }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "sendtoschedule")
            {
                throw new Exception("Unexpected Node");
            }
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
                    case "sendtoschedule":
                        reader.Read();
                        return;

                    case "id":
                        // Guid.Parse throws on a malformed id; the default Guid.ToString format
                        // written below parses back to the same value.
                        Guid = Guid.Parse(reader.ReadElementContentAsString());
                        break;

                    case "path":
                        Path = reader.ReadElementContentAsString();
                        break;

                    case "cron":
                        CRON = reader.ReadElementContentAsString();
                        break;

                    case "name":
                        Name = reader.ReadElementContentAsString();
                        break;

                    default:
                        // Unknown children are skipped whole, unlike the client sets, which pass
                        // them to ReadUnknownElement.
                        reader.Skip();
                        break;
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("sendtoschedule");
            // The elements are written in a fixed order, though ReadXml matches them by name.
            writer.WriteElementString("id", Guid.ToString());
            writer.WriteElementString("path", Path);
            writer.WriteElementString("cron", CRON);
            writer.WriteElementString("name", Name);
            writer.WriteEndElement();
        }
    }
}
