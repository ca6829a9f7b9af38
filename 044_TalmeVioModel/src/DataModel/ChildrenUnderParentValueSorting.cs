/*
 * Extends the child-under-parent sort with a tuple lookup, sorting the children at a level by the
 * values at a tuple on a given axis, under its own cupvalsort element. Both serialisation methods
 * are overridden in full, so the base class's cupsort format is not used here. Level and Direction
 * still come from the base and are filled here under the same element and variable names.
 */
using System;
using MDX = TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.DataModel
{
    public class ChildrenUnderParentValueSorting : ChildrenUnderParentSorting, ITupleLookupClientSet
    {
        /// <summary>
        /// Only the tuple parts are added here; Level and Direction are inherited.
        /// </summary>
        public MDX.Axes TupleAxis { get; set; }
        public MDX.Tuple Tuple { get; private set; }
        public IVariable<int> TuplePosition { get; set; }

        public ChildrenUnderParentValueSorting()
        {
            this.TupleAxis = MDX.Axes.Columns;
            // The tuple axis defaults to columns and the tuple starts empty; Direction stays null
            // as in the base.
            this.Tuple = new MDX.Tuple();
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("cupvalsort");
            // Written as object, so the round trip goes through the tuple's own ReadXml.
            writer.WriteAttributeString("tuplestyle", "object");
            // Output order is level, then tuple lookup, then dir; ReadXml does not depend on this
            // order.
            this.WriteXmlElements(writer, (IChildrenUnderParentClientSet)this);
            this.WriteXmlElements(writer, (ITupleLookupClientSet)this);
            this.WriteXmlElements(writer, (IClientSorting)this);
            writer.WriteEndElement();
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "cupvalsort")
            {
                throw new Exception("Unexpected Node");
            }
            // Must come before the attribute walk, since IsEmptyElement reports false once the
            // reader is on an attribute.
            bool isEmpty = reader.IsEmptyElement;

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
            // Repeats until the closing cupvalsort element; an element that no case consumes would
            // keep the loop on the same node.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "cupvalsort":
                        reader.Read();
                        return;

                    case "level":
                        // Level is set through the inherited property.
                        this.Level = reader.ReadElementContentAsString();
                        continue;

                    case "tupleaxis":
                        this.TupleAxis = (MDX.Axes)reader.ReadElementContentAsInt();
                        continue;

                    case "tuple":
                        ReadTuple(reader, ReadUnknownElement, tuplestyle, this.Tuple);
                        continue;

                    default:
                        if (ReadUnknownElement(reader) is IVariable uevar)
                        {
                            switch (uevar.Name)
                            {
                                case "tuplepos":
                                    this.TuplePosition = uevar as IVariable<int>;
                                    // This continue and the break below both return to the outer
                                    // loop; they differ only in syntax.
                                    continue;

                                case "dir":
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
