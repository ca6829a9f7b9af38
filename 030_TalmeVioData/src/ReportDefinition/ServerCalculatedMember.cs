/*
 * Stores a calculated member defined by an MDX text and reads and writes it as a
 * "servercalculation" element with uniquename, caption, mdx and solveorder children. ReadXml walks
 * the children until it meets the element's own end tag, and CopyFrom supports
 * SelectionItem.Clone. QueryType is not part of the XML or the copy, so it stays at its default of
 * Mdx after a round trip or a clone.
 */
using System;
using System.Globalization;
using System.Xml;
using TalmeVio.Data.Access;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    public class ServerCalculatedMember : CalculatedMember
    {
        public string Mdx { get; set; }
        public QueryTypes QueryType { get; set; } = QueryTypes.Mdx;

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("servercalculation");
            writer.WriteElementString("uniquename", UniqueName);
            writer.WriteElementString("caption", Caption);
            writer.WriteElementString("mdx", Mdx);
            // SolveOrder is written with the invariant culture so that ReadElementContentAsInt can
            // parse it back regardless of the machine's locale.
            writer.WriteElementString("solveorder", SolveOrder.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "servercalculation") throw new Exception("Unexpected Node");
            // A self-closing element carries no data. The reader just moves past it and all
            // properties keep their current values.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                // An end tag reports the same LocalName as its start tag, so the
                // "servercalculation" case means the end of this element. Unknown children are
                // skipped, and child order does not matter.
                switch (reader.LocalName)
                {
                    case "servercalculation":
                        reader.Read();
                        return;

                    case "uniquename":
                        UniqueName = reader.ReadElementContentAsString();
                        break;
                    case "caption":
                        Caption = reader.ReadElementContentAsString();
                        break;
                    case "mdx":
                        Mdx = reader.ReadElementContentAsString();
                        break;
                    case "solveorder":
                        SolveOrder = reader.ReadElementContentAsInt();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Copies exactly the four values that WriteXml persists.
        /// </summary>
        public void CopyFrom(ServerCalculatedMember source)
        {
            Caption = source.Caption;
            UniqueName = source.UniqueName;
            Mdx = source.Mdx;
            SolveOrder = source.SolveOrder;
        }
    }
}
