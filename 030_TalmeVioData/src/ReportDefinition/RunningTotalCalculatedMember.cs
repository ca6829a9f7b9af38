/*
 * Holds Hierarchy and Measure strings alongside the unique name, caption and solve order. It reads
 * and writes them as a runningtotalcalculation element with one child element per value, and can
 * copy them from another instance.
 */
using System;
using System.Xml;
using System.Globalization;

namespace TalmeVio.Data.ReportDefinition
{
    public class RunningTotalCalculatedMember : CalculatedMember
    {
        public string Hierarchy { get; set; }

        public string Measure { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("runningtotalcalculation");
            writer.WriteElementString("uniquename", UniqueName);
            writer.WriteElementString("caption", Caption);
            writer.WriteElementString("hierarchy", Hierarchy);
            writer.WriteElementString("measure", Measure);
            // Solve order is written with the invariant culture, so ReadElementContentAsInt can
            // parse it back.
            writer.WriteElementString("solveorder", SolveOrder.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            // The reader must be on the start tag; any other node throws.
            if (reader.LocalName != "runningtotalcalculation")
                throw new Exception("Unexpected Node");

            // An empty element carries no values, so the reader just moves past it and every
            // property keeps its current value.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
                
            reader.Read();
            // Loops until the closing tag. Each ReadElementContentAs call consumes a whole child
            // element and unknown nodes are skipped, so every pass advances the reader.
            while (true)
            {
                switch (reader.LocalName)
                {
                    // Matches only the end tag here, since the start tag was consumed before the
                    // loop. Reading past it leaves the reader on the next node.
                    case "runningtotalcalculation":
                        reader.Read();
                        return;
                    case "uniquename":
                        UniqueName = reader.ReadElementContentAsString();
                        break;
                    case "caption":
                        Caption = reader.ReadElementContentAsString();
                        break;
                    case "hierarchy":
                        Hierarchy = reader.ReadElementContentAsString();
                        break;
                    case "measure":
                        Measure = reader.ReadElementContentAsString();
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
        /// Copies the same five values that WriteXml stores.
        /// </summary>
        public void CopyFrom(RunningTotalCalculatedMember source)
        {
            Caption = source.Caption;
            UniqueName = source.UniqueName;
            Hierarchy = source.Hierarchy;
            Measure = source.Measure;

            SolveOrder = source.SolveOrder;
        }

    }
}
