/*
 * Represents a SUBTOTAL function entry and round-trips it through XML as a "subtotal" element. The
 * row, column, formula and ignore-hidden flag are stored as attributes. The element has no content
 * of its own, and any child nodes are skipped on read.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    public class Subtotal : Function
    {
        public bool IgnoreHiddenValues { get; set; }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "subtotal")
                throw new Exception("Unexpected Node");

            // This is captured before the attribute loop, because afterwards the reader sits on an
            // attribute node and not on the element.
            var empty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "row":
                        Row = Convert.ToInt32(reader.Value);
                        break;
                    case "col":
                        Column = Convert.ToInt32(reader.Value);
                        break;
                    case "formula":
                        Formula = reader.Value;
                        break;
                    case "ignorehidden":
                        // This is read with the shared IsTrue helper and written with
                        // BoolToString, so both directions use the same boolean text.
                        IgnoreHiddenValues = SerialisableObject.IsTrue(reader.Value);
                        break;
                }
            }

            if (empty)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // Skips any child nodes up to the closing subtotal tag, then reads past it so the
            // following node is current for the caller.
            while (true)
            {
                if (reader.LocalName == "subtotal")
                {
                    reader.Read();
                    return;
                }
                reader.Skip();
            }

        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("subtotal");
            // Row and column use ToString without a culture, while ReadXml parses them with
            // Convert.ToInt32; both use the current culture.
            writer.WriteAttributeString("row", Row.ToString());
            writer.WriteAttributeString("col", Column.ToString());
            writer.WriteAttributeString("formula", Formula);
            writer.WriteAttributeString("ignorehidden", SerialisableObject.BoolToString(IgnoreHiddenValues));
            writer.WriteEndElement();
        }
    }
}
