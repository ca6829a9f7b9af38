/*
 * Holds a ranking rule that keeps the top or bottom N members along one axis, ranked by the values
 * found at a tuple on another axis, and stores it as an axisvalrank XML element. WriteXml builds
 * the element from the shared ClientSetBase writers for the axis, the tuple lookup and the
 * ranking, and always tags the tuple as object style. ReadXml accepts the child elements in any
 * order and passes the tuple to ClientSetBase.ReadTuple. Documents without the tuplestyle
 * attribute are read through the list path.
 */
using MDX = TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;
using System;
using System.Xml;

namespace TalmeVio.Model.DataModel
{
    public class AxisValueRanking : ClientSetBase, IAxisClientSet, ITupleLookupClientSet, IClientRanking
    {
        public MDX.Axes Axis { get; set; }

        public MDX.Axes TupleAxis { get; set; }
        public MDX.Tuple Tuple { get; private set; }
        public IVariable<int> TuplePosition { get; set; }

        /// <summary>
        /// Are we taking Top or Bottom Items
        /// </summary>
        public IVariable<bool> IsTop { get; set; }
        /// <summary>
        /// How many items to show (Top or Bottom)
        /// </summary>
        public IVariable<int> Count { get; set; }

        public Ranking.RankByTypes RankBy { get; set; }

        public AxisValueRanking()
        {
            this.Axis = MDX.Axes.Rows;
            this.TupleAxis = MDX.Axes.Columns;
            // Tuple has no public setter; ReadXml fills this same instance in place rather than
            // replacing it.
            this.Tuple = new MDX.Tuple();
            this.IsTop = new BoolVariable(true);
            this.Count = new IntVariable(10);
            // Defaults: rank the members on rows by a tuple on columns, keep the top 10, with
            // RankBy set to Desc.
            this.RankBy = MDX.Ranking.RankByTypes.Desc;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("axisvalrank");
            // Always written as object, so reading this output back parses the tuple's own
            // serialised form instead of a list of string variables.
            writer.WriteAttributeString("tuplestyle", "object");
            this.WriteXmlElements(writer, (IAxisClientSet)this);
            this.WriteXmlElements(writer, (ITupleLookupClientSet)this);
            this.WriteXmlElements(writer, (IClientRanking)this);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "axisvalrank")
            {
                throw new Exception("Unexpected Node");
            }
            // Captured before walking the attributes, because IsEmptyElement is true only while
            // the reader sits on the element node itself.
            bool isEmpty = reader.IsEmptyElement;

            // Default when the attribute is absent; ReadTuple then reads the tuple as a list of
            // string variables and rebuilds its selections as members.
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
            // A self-closing element leaves every property at its constructor default, and Read
            // steps past it so the caller resumes at the next node.
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();
            // Each branch must move the reader forward, or the loop spins on the same node; the
            // only exit is the closing axisvalrank tag.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "axisvalrank":
                        reader.Read();
                        return;

                    case "axis":
                        // Axes are stored as their integer values, matching the invariant-culture
                        // numbers that ClientSetBase writes.
                        this.Axis = (MDX.Axes)reader.ReadElementContentAsInt();
                        continue;

                    case "tupleaxis":
                        this.TupleAxis = (MDX.Axes)reader.ReadElementContentAsInt();
                        continue;

                    case "tuple":
                        ReadTuple(reader, ReadUnknownElement, tuplestyle, this.Tuple);
                        continue;

                    case "rankBy":
                        this.RankBy = (MDX.Ranking.RankByTypes)reader.ReadElementContentAsInt();
                        continue;

                    default:
                        // Any other element goes to ReadUnknownElement; only results that are
                        // IVariable are matched by name, and anything else is discarded.
                        if (ReadUnknownElement(reader) is IVariable uevar)
                        {
                            switch (uevar.Name)
                            {
                                case "tuplepos":
                                    // The as-cast yields null when a variable named tuplepos holds
                                    // another value type, so the property is cleared rather than
                                    // kept.
                                    this.TuplePosition = uevar as IVariable<int>;
                                    continue;

                                case "istop":
                                    this.IsTop = uevar as IVariable<bool>;
                                    // break leaves only the inner switch, and the continue below
                                    // then restarts the outer loop, so it behaves like the
                                    // continue used for tuplepos.
                                    break;

                                case "count":
                                    this.Count = uevar as IVariable<int>;
                                    break;
                            }
                        }
                        continue;
                }
            }
        }
    }
}
