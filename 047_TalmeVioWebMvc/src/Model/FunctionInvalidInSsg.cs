/*
 * Models a function entry that carries a second formula next to the ordinary one. It round-trips
 * through XML as a "_xlfnsingle" element, with row, column and both formulas stored as attributes
 * and no content of its own.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Adds SsgFormula to the fields inherited from Function; the subclass below supplies the
    /// element name and the XML handling.
    /// </summary>
    public abstract class FunctionInvalidInSsg : Function
    {
        public string SsgFormula { get; set; }
    }
    public class _xlfnSingle : FunctionInvalidInSsg
    {
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "_xlfnsingle")
                throw new Exception("Unexpected Node");

            // This is captured before the attribute loop, because MoveToNextAttribute leaves the
            // reader on an attribute node rather than on the element.
            var empty = reader.IsEmptyElement;

            // Unknown attributes are ignored. A non-numeric row or col makes Convert.ToInt32 throw
            // FormatException.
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
                    case "ssgformula":
                        SsgFormula = reader.Value;
                        break;
                }
            }

            if (empty)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // Child nodes are skipped until the closing _xlfnsingle tag; the final Read leaves the
            // reader on the node after the element.
            while (true)
            {
                if (reader.LocalName == "_xlfnsingle")
                {
                    reader.Read();
                    return;
                }
                reader.Skip();
            }

        }

        public override void WriteXml(XmlWriter writer)
        {
            // The attribute names written here must match the ones ReadXml switches on, or the
            // values are silently dropped when read back.
            writer.WriteStartElement("_xlfnsingle");
            writer.WriteAttributeString("row", Row.ToString());
            writer.WriteAttributeString("col", Column.ToString());
            writer.WriteAttributeString("formula", Formula);
            writer.WriteAttributeString("ssgformula", SsgFormula);
            writer.WriteEndElement();
        }
    }
}
