/*
 * Names a workbook range to render for a schedule, with an optional output name variable, and
 * stores it as a renderrange element. WriteXml writes the output name if it is set and then the
 * source range through Workbook's range helper. ReadXml reads both back in any order.
 */
using TalmeVio.Xml.Serialization;
using MDX = TalmeVio.Data.ReportDefinition;
using System;
using System.Xml;

namespace TalmeVio.Model.Scheduling
{
    public class SchedulingRenderRange : SerialisableObject
    {
        public Range SourceRange { get; set; }
        public IVariable<string> OutputName { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("renderrange");
            // A null OutputName is left out, and reading such a document keeps whatever OutputName
            // the object already had.
            if (OutputName != null)
            {
                OutputName.WriteXml(writer, "outputname");
            }
            Workbook.WriteRangeElementWithName(writer, SourceRange, "source");
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "renderrange")
            {
                throw new Exception("Unexpected Node");
            }
            // Cleared first so that a document with no source element yields a null range rather
            // than a stale one.
            SourceRange = null;
            bool isEmpty = reader.IsEmptyElement;
            // Attributes are ignored; the empty loop just steps over them after IsEmptyElement has
            // been captured.
            while (reader.MoveToNextAttribute()) { }
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "renderrange":
                        reader.Read();
                        return;

                    case "source":
                        // The helper reads the whole source element; break exits the switch, and
                        // the loop carries on with the next node.
                        SourceRange = Workbook.ReadRangeElementWithName(reader, "source", ReadUnknownElement);
                        break;

                    default:
                        if (ReadUnknownElement(reader) is IVariable uevar)
                        {
                            switch (uevar.Name)
                            {
                                case "outputname":
                                    // A variable with any other name is discarded.
                                    OutputName = uevar as IVariable<string>;
                                    break;
                            }
                        }
                        continue;
                }
            }
        }
    }
}
