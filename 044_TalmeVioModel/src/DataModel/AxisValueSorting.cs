/*
 * Describes sorting the members along one axis by the values found at a tuple on another axis,
 * stored as an axisvalsort element. WriteXml writes the axis, the tuple lookup and the direction
 * through the ClientSetBase overloads. ReadXml accepts the child elements in any order until the
 * closing tag and shares tuple parsing with the other sets through ReadTuple.
 */
using System;
using MDX = TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Model.DataModel
{
    public class AxisValueSorting : ClientSetBase, IAxisClientSet, ITupleLookupClientSet, IClientSorting
    {
        public MDX.Axes Axis { get; set; }

        public MDX.Axes TupleAxis { get; set; }
        public MDX.Tuple Tuple { get; private set; }
        public IVariable<int> TuplePosition { get; set; }
        /// <summary>
        /// Has no default; it is set by the caller or by a dir variable during ReadXml, and
        /// WriteXml hands it to the sorting writer as is.
        /// </summary>
        public IVariable<SortingDirection> Direction { get; set; }

        public AxisValueSorting()
        {
            this.Axis = MDX.Axes.Rows;
            this.TupleAxis = MDX.Axes.Columns;
            // Members on rows are sorted by a tuple on columns unless ReadXml or the caller
            // changes this.
            this.Tuple = new MDX.Tuple();
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("axisvalsort");
            // Always object style, so the tuple is written and read back by its own serialiser.
            writer.WriteAttributeString("tuplestyle", "object");
            this.WriteXmlElements(writer, (IAxisClientSet)this);
            this.WriteXmlElements(writer, (ITupleLookupClientSet)this);
            this.WriteXmlElements(writer, (IClientSorting)this);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "axisvalsort")
            {
                throw new Exception("Unexpected Node");
            }
            // Read before MoveToNextAttribute moves the reader off the element node, where
            // IsEmptyElement would report false.
            bool isEmpty = reader.IsEmptyElement;

            // Documents without the attribute fall back to the list style in ReadTuple.
            string tuplestyle = "list";
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "tuplestyle":
                        tuplestyle = reader.Value;
                        break;
                }
            }
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();
            // Ends only at the closing axisvalsort tag; each branch has to consume its element for
            // the loop to advance.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "axisvalsort":
                        reader.Read();
                        return;

                    case "axis":
                        this.Axis = (MDX.Axes)reader.ReadElementContentAsInt();
                        continue;

                    case "tupleaxis":
                        this.TupleAxis = (MDX.Axes)reader.ReadElementContentAsInt();
                        continue;

                    case "tuple":
                        ReadTuple(reader, ReadUnknownElement, tuplestyle, this.Tuple);
                        continue;

                    default:
                        // Unrecognised elements are read by ReadUnknownElement and kept only when
                        // they are variables named tuplepos or dir.
                        if (ReadUnknownElement(reader) is IVariable uevar)
                        {
                            switch (uevar.Name)
                            {
                                case "tuplepos":
                                    this.TuplePosition = uevar as IVariable<int>;
                                    continue;

                                case "dir":
                                    // A dir variable of another value type makes the as-cast
                                    // return null and clears Direction.
                                    this.Direction = uevar as IVariable<SortingDirection>;
                                    break;
                            }
                        }
                        continue;
                }
            }
        }
    }
}
