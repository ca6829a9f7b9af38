/*
 * A set function that writes a distinct element around whatever the base SetFunction writes. It
 * reads that element back by handing any setfunc child to the base reader, skipping other
 * children, and stopping at the closing distinct tag.
 */
using System;
using System.Linq;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
    public class Distinct : SetFunction
    {
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("distinct");
            base.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override string ToString()
        {
            return "Distinct";
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "distinct")
                throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            // Loops until the end tag named distinct comes up; every case moves the reader
            // forward, so each pass makes progress.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "distinct":
                        reader.Read();
                        return;
                    case "setfunc":
                        base.ReadXml(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
