/*
 * Ranks the children under each parent at a named level by the values at a tuple on a chosen axis,
 * keeping the top or bottom N, and stores the rule as a cupvalrank element. WriteXml combines the
 * level, tuple-lookup and ranking writers from ClientSetBase. ReadXml accepts their elements in
 * any order and parses the tuple through ReadTuple according to the tuplestyle attribute.
 */
using System;
using MDX = TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.DataModel
{
    public class ChildrenUnderParentValueRanking : ClientSetBase, IChildrenUnderParentClientSet, ITupleLookupClientSet, IClientRanking
    {
        /// <summary>
        /// The level name is written as plain element text; it stays null until set or read.
        /// </summary>
        public string Level { get; set; }
        public MDX.Axes TupleAxis { get; set; }
        public MDX.Tuple Tuple { get; private set; }
        public IVariable<int> TuplePosition { get; set; }

        public IVariable<bool> IsTop { get; set; }
        public IVariable<int> Count { get; set; }
        public MDX.Ranking.RankByTypes RankBy { get; set; }

        public ChildrenUnderParentValueRanking()
        {
            this.TupleAxis = MDX.Axes.Columns;
            // One tuple instance is created here, and ReadTuple refills it in place on every read.
            this.Tuple = new MDX.Tuple();
            this.IsTop = new BoolVariable(true);
            this.Count = new IntVariable(10);
            // Unlike the axis ranking, RankBy defaults to Count here; the other defaults are the
            // top 10 against a tuple on columns.
            this.RankBy = MDX.Ranking.RankByTypes.Count;
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("cupvalrank");
            // Fixed to object, so the tuple serialises itself; the list style is reached only when
            // reading documents without this attribute.
            writer.WriteAttributeString("tuplestyle", "object");
            this.WriteXmlElements(writer, (IChildrenUnderParentClientSet)this);
            this.WriteXmlElements(writer, (ITupleLookupClientSet)this);
            this.WriteXmlElements(writer, (IClientRanking)this);
            writer.WriteEndElement();
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "cupvalrank")
            {
                throw new Exception("Unexpected Node");
            }
            // Must be read before the attribute loop, which leaves the reader on an attribute
            // node.
            bool isEmpty = reader.IsEmptyElement;

            // Example: a cupvalrank element with no tuplestyle makes ReadTuple collect the string
            // variables inside tuple and turn each value into a member selection.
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
            // Loops until the closing cupvalrank tag; the fields may arrive in any order, and a
            // repeated element overwrites the earlier value.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "cupvalrank":
                        reader.Read();
                        return;

                    case "level":
                        this.Level = reader.ReadElementContentAsString();
                        continue;

                    case "tupleaxis":
                        this.TupleAxis = (MDX.Axes)reader.ReadElementContentAsInt();
                        continue;

                    case "tuple":
                        ReadTuple(reader, ReadUnknownElement, tuplestyle, this.Tuple);
                        continue;

                    case "rankBy":
                        // Parsed as an integer and cast, the same form the ranking writer emits in
                        // the invariant culture.
                        this.RankBy = (MDX.Ranking.RankByTypes)reader.ReadElementContentAsInt();
                        continue;

                    default:
                        // IsTop, Count and TuplePosition arrive as variables rather than plain
                        // elements, so they are matched by the name of the variable that
                        // ReadUnknownElement returns.
                        if (ReadUnknownElement(reader) is IVariable uevar)
                        {
                            switch (uevar.Name)
                            {
                                case "tuplepos":
                                    this.TuplePosition = uevar as IVariable<int>;
                                    continue;

                                case "istop":
                                    // If the istop variable is not boolean, the as-cast stores
                                    // null in place of the default.
                                    this.IsTop = uevar as IVariable<bool>;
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
