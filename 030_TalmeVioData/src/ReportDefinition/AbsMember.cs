/*
 * Holds a calculated member made of a unique name and a caption, and saves or loads those two
 * values as an "absmember" XML element with "un" and "caption" children. ReadXml accepts the
 * children in any order and skips unknown ones. CopyFrom copies the same two values from another
 * instance. A new field would have to be added to the writer, the reader and the copy together.
 */
using System;
using System.Linq;
using TalmeVio.Xml.Serialization;
using System.Xml;
using TalmeVio.Extensions;
using TalmeVio.Resources;

namespace TalmeVio.Data.ReportDefinition
{
    public class AbsMember : CalculatedMember
    {
        #region Constructor
        public AbsMember()
        {

        }
        #endregion

        internal void CopyFrom(AbsMember absmem)
        {
            UniqueName = absmem.UniqueName;
            Caption = absmem.Caption;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("absmember");
            writer.WriteElementString("un", UniqueName);
            writer.WriteElementString("caption", Caption);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "absmember")
            {
                throw new Exception("Unexpected Node");
            }
            // A self-closing element has no children, so one Read moves past it and both values
            // keep whatever they held before.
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
                    // Seeing the element's own name again means the reader is on its end tag;
                    // reading once more leaves the reader on the next sibling.
                    case "absmember":
                        reader.Read();
                        return;
                    case "un":
                        UniqueName = reader.ReadElementContentAsString();
                        break;
                    case "caption":
                        Caption = reader.ReadElementContentAsString();
                        break;


                    default:
                        reader.Skip();
                        break;
                }
            }
        }

    }



}
