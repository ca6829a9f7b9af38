/*
 * Ties a formula source range to an output range and a tracked range under a Guid, and round-trips
 * them as a trackchangesarea XML element. Each range is written inside its own named wrapper
 * element and only when it is not null. Reading accepts the wrappers in any order and leaves a
 * property unchanged when its wrapper is absent.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class TrackChangesArea : SerialisableObject
    {
        public TrackChangesArea()
        {
            Guid = Guid.NewGuid();
        }

        public TrackChangesArea(Range formulaSource) : this()
        {
            FormulaSource = formulaSource;
        }

        /// <summary>
        /// Set by the constructor and afterwards only by ReadXml from the guid element.
        /// </summary>
        public Guid Guid { get; private set; }

        public Range OutputRange { get; set; }

        public Range TrackRange { get; set; }

        public Range FormulaSource { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("trackchangesarea");
            writer.WriteElementString("guid", Guid.ToString());

            if (FormulaSource != null)
            {
                writer.WriteStartElement("formulasource");
                Workbook.WriteRangeElement(writer, FormulaSource, false);
                writer.WriteEndElement();
            }

            if (OutputRange != null)
            {
                writer.WriteStartElement("outputrange");
                Workbook.WriteRangeElement(writer, OutputRange, false);
                writer.WriteEndElement();
            }

            if (TrackRange != null)
            {
                writer.WriteStartElement("trackrange");
                Workbook.WriteRangeElement(writer, TrackRange, false);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the start element and returns with it past the matching end tag.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "trackchangesarea")
            {
                throw new Exception("Unexpected Node");
            }

            var empty = reader.IsEmptyElement;

            // The element carries no attributes of interest; this only moves past them.
            while (reader.MoveToNextAttribute())
            {
            }

            if (empty)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {

                switch (reader.LocalName)
                {
                    case "trackchangesarea":
                        reader.Read();
                        return;
                    case "guid":
                        Guid = new Guid(reader.ReadElementContentAsString());
                        break;
                    case "formulasource":
                        // Steps into the wrapper and reads the nested range; the second Read moves
                        // on past the wrapper. A nested element that is not a Range leaves the
                        // property null.
                        reader.Read();
                        FormulaSource = ReadUnknownElement(reader) as Range;
                        reader.Read();
                        break;
                    case "outputrange":
                        reader.Read();
                        OutputRange = ReadUnknownElement(reader) as Range;
                        reader.Read();
                        break;
                    case "trackrange":
                        reader.Read();
                        TrackRange = ReadUnknownElement(reader) as Range;
                        reader.Read();
                        break;
                    default:
                        // Advances a single node, so children of an unknown element are walked one
                        // by one rather than skipped as a whole.
                        reader.Read();
                        break;
                }
            }
        }
    }
}
