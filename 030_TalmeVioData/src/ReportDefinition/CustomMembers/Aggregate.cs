/*
 * Reads and writes a custom aggregate member as a "customaggregate" XML element. The element
 * carries a value expression attribute, optional value and aggregate dimension selections each
 * wrapped in their own element, and a tuple of member names. ReadXml fills the same properties
 * that WriteXml emits. Clone builds an independent copy, so the two instances share no dimensions
 * or tuple list.
 */
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition.CustomMembers
{
    public class Aggregate : SerialisableObject
    {
        public Aggregate()
        {
            Tuple = new List<string>();
        }

        public string ValueExpression { get; set; }
        public Dimension ValueDimensionSelection { get; set; }
        public Dimension AggregateDimensionSelection { get; set; }

        /// <summary>
        /// Starts empty and is never null after construction; the private setter still lets Clone
        /// give the copy its own list.
        /// </summary>
        public List<string> Tuple { get; private set; }

        /// <summary>
        /// Measures named in ValueExpression (filled by old-format readers).
        /// </summary>
        public List<string> Measures { get; set; } = new List<string>();

        /// <summary>
        /// The value attribute is omitted when the expression is null or empty, and each dimension
        /// is written only when set. The tuple element is written every time.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("customaggregate");

            if (!string.IsNullOrEmpty(ValueExpression))
            {
                writer.WriteAttributeString("value", ValueExpression);
            }

            if (ValueDimensionSelection != null)
            {
                writer.WriteStartElement("valuedimension");
                ValueDimensionSelection.WriteXml(writer);
                writer.WriteEndElement();
            }

            if (AggregateDimensionSelection != null)
            {
                writer.WriteStartElement("aggregatedimension");
                AggregateDimensionSelection.WriteXml(writer);
                writer.WriteEndElement();
            }

            Tuple.WriteXml(writer, "tuple", "member");

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "customaggregate")
            {
                throw new System.Exception("Unexpected Node");
            }

            // Captured before moving through attributes, because IsEmptyElement reads false once
            // the reader sits on an attribute node.
            var isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "value")
                {
                    ValueExpression = reader.Value;
                }
            }

            if (isEmpty)
            {
                // For a self-closing element, one Read moves past it and nothing more is parsed.
                reader.Read();
                return;
            }

            reader.Read();

            // These flags remember which wrapper element was opened last, so the following
            // "dimension" element can be routed to the right selection.
            var gotValueDimension = false;
            var gotAggregateDimension = false;

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "customaggregate":
                        reader.Read();
                        return;

                    case "valuedimension":
                        // The wrapper's end tag has the same name, so the NodeType test sets the
                        // flag on the start tag and clears it on the end tag. Example:
                        // <valuedimension><dimension/></valuedimension> sets the flag, reads the
                        // dimension into ValueDimensionSelection, and the end tag leaves the flag
                        // false.
                        gotValueDimension = reader.NodeType == XmlNodeType.Element;
                        reader.Read();
                        break;

                    case "aggregatedimension":
                        gotAggregateDimension = reader.NodeType == XmlNodeType.Element;
                        reader.Read();
                        break;

                    case "dimension":
                        Dimension dimension;

                        // The value flag is tested first. Both flags are cleared after each
                        // dimension, so a second dimension needs its own wrapper.
                        if (gotValueDimension)
                        {
                            dimension = ValueDimensionSelection = new Dimension();
                        }
                        else if (gotAggregateDimension)
                        {
                            dimension = AggregateDimensionSelection = new Dimension();
                        }
                        else
                        {
                            // Reached when a dimension element appears outside either wrapper.
                            throw new System.Exception("Unknown hierarchy selection.");
                        }

                        dimension.ReadXml(reader);
                        gotValueDimension = gotAggregateDimension = false;
                        break;

                    case "tuple":
                        Tuple.ReadXml(reader, "tuple", "member");
                        break;

                    // Unknown elements are skipped with their whole subtree. The loop ends only at
                    // the customaggregate end tag.
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Each dimension is copied into a new Dimension through its UniqueName and CopyFrom, and
        /// the tuple goes into a new list. Editing the copy therefore leaves this instance
        /// unchanged.
        /// </summary>
        internal Aggregate Clone()
        {
            var ca = new Aggregate();

            if (AggregateDimensionSelection != null)
            {
                ca.AggregateDimensionSelection = new Dimension();
                ca.AggregateDimensionSelection.UniqueName = AggregateDimensionSelection.UniqueName;
                ca.AggregateDimensionSelection.CopyFrom(AggregateDimensionSelection);
            }

            if (Tuple != null)
            {
                ca.Tuple = new List<string>();
                ca.Tuple.AddRange(Tuple);
            }

            if (ValueDimensionSelection != null)
            {
                ca.ValueDimensionSelection = new Dimension();
                ca.ValueDimensionSelection.UniqueName = ValueDimensionSelection.UniqueName;
                ca.ValueDimensionSelection.CopyFrom(ValueDimensionSelection);
            }

            ca.ValueExpression = ValueExpression;

            return ca;
        }
    }
}
