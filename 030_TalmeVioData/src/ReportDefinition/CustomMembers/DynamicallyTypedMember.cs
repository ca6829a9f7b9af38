/*
 * Holds one of three custom member kinds: an aggregate, a single expression, or an expression
 * list. Type records which kind is meant. Each kind serialises as its own XML element inside
 * "customdynamictyped". MicroChartMemberPart adds a name and its own wrapper element around that
 * content, and its collection looks parts up by name. ExpressionMember and ExpressionListMember
 * provide the expression kinds, each with its own XML form and deep Clone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition.CustomMembers
{
    public class DynamicallyTypedMember : SerialisableObject
    {
        public enum Types
        {
            Aggregate, Expression, ExpressionList
        }

        /// <summary>
        /// Set only by the three property setters, and only when a non-null value is assigned, so
        /// assigning null leaves Type unchanged. It starts as Aggregate, the first enum value.
        /// Example: setting Expression and then Aggregate gives Type Aggregate, while Expression is
        /// still held.
        /// </summary>
        public Types Type { get; private set; }

        Aggregate m_Aggregate;
        public Aggregate Aggregate
        {
            get { return m_Aggregate; }
            set
            {
                m_Aggregate = value;
                if (m_Aggregate != null)
                {
                    Type = Types.Aggregate;
                }
            }
        }

        ExpressionMember m_Expression;
        public ExpressionMember Expression
        {
            get { return m_Expression; }
            set
            {
                m_Expression = value;
                if (m_Expression != null)
                {
                    Type = Types.Expression;
                }
            }
        }

        ExpressionListMember m_ExpressionList;
        public ExpressionListMember ExpressionList
        {
            get { return m_ExpressionList; }
            set
            {
                m_ExpressionList = value;
                if (m_ExpressionList != null)
                {
                    Type = Types.ExpressionList;
                }
            }
        }

        /// <summary>
        /// Only the member matching Type is written, so any other kinds still held are not
        /// persisted.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("customdynamictyped");

            if (Type == Types.Aggregate && Aggregate != null)
            {
                Aggregate.WriteXml(writer);
            }

            if (Type == Types.Expression && Expression != null)
            {
                Expression.WriteXml(writer);
            }

            if (Type == Types.ExpressionList && ExpressionList != null)
            {
                ExpressionList.WriteXml(writer);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Each recognised child replaces its property through the setter, so the last recognised
        /// child in the document decides Type.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "customdynamictyped")
            {
                throw new System.Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "customdynamictyped":
                        reader.Read();
                        return;

                    case "customaggregate":
                        Aggregate = new Aggregate();
                        Aggregate.ReadXml(reader);
                        break;

                    case "customexpressionlist":
                        ExpressionList = new ExpressionListMember();
                        ExpressionList.ReadXml(reader);
                        break;

                    case "customexpression":
                        Expression = new ExpressionMember();
                        Expression.ReadXml(reader);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Serialises under "customexpressionlist"; Clone adds a deep copy of every member rather than
    /// sharing them.
    /// </summary>
    public class ExpressionListMember : SerialisableObjectCollection<ExpressionMember>
    {
        public ExpressionListMember()
            : base("customexpressionlist")
        {
        }

        internal ExpressionListMember Clone()
        {
            var result = new ExpressionListMember();

            this.ForEach(mem => result.Add(mem.Clone()));

            return result;
        }
    }

    public class ExpressionMember : SerialisableObject
    {
        public ExpressionMember()
        {
            Tuple = new List<string>();
        }

        public string ValueExpression { get; set; }

        public List<string> Tuple { get; private set; }

        /// <summary>
        /// Unlike the custom aggregate, this writes the value attribute unconditionally.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("customexpression");

            writer.WriteAttributeString("value", ValueExpression);
            Tuple.WriteXml(writer, "tuple", "member");

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "customexpression")
            {
                throw new System.Exception("Unexpected Node");
            }

            // Captured before the attribute loop for the same reason as in the aggregate reader:
            // on an attribute node, IsEmptyElement reads false.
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
                reader.Read();
                return;
            }

            reader.Read();

            // Only the tuple child is read; other children are skipped, and the loop returns after
            // the closing customexpression tag.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "customexpression":
                        reader.Read();
                        return;

                    case "tuple":
                        Tuple.ReadXml(reader, "tuple", "member");
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// The tuple is copied into a new list, so the copy and this member never share it.
        /// </summary>
        internal ExpressionMember Clone()
        {
            var ca = new ExpressionMember {ValueExpression = ValueExpression};

            if (Tuple != null)
            {
                ca.Tuple = new List<string>();
                ca.Tuple.AddRange(Tuple);
            }
            return ca;
        }
    }

    /// <summary>
    /// Wraps the dynamically typed content in a "microchartpart" element with a name attribute.
    /// ReadXml hands the nested customdynamictyped element to the base reader, which fills the
    /// members and Type.
    /// </summary>
    public class MicroChartMemberPart : DynamicallyTypedMember
    {
        public string Name { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("microchartpart");
            writer.WriteAttributeString("name", Name);
            base.WriteXml(writer);

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "microchartpart")
            {
                throw new System.Exception("Unexpected Node");
            }

            var isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "name")
                {
                    Name = reader.Value;
                }
            }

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
                    case "microchartpart":
                        reader.Read();
                        return;

                    case "customdynamictyped":
                        base.ReadXml(reader);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Assigning through the setters in order aggregate, expression, list, then reassigning the
        /// kind named by this part's Type, keeps the clone's Type the same as this part's.
        /// </summary>
        internal MicroChartMemberPart Clone()
        {
            var mcmp = new MicroChartMemberPart();

            if (Aggregate != null)
            {
                mcmp.Aggregate = Aggregate.Clone();
            }

            if (Expression != null)
            {
                mcmp.Expression = Expression.Clone();
            }

            if (ExpressionList != null)
            {
                mcmp.ExpressionList = ExpressionList.Clone();
            }

            // ExpressionList is assigned last, so a list-typed part already has the right Type on
            // the copy. Only the other two kinds need reassigning, for example when the source's
            // Type is Aggregate but it also holds an expression list.
            if (Type == Types.Aggregate && mcmp.Aggregate != null)
            {
                mcmp.Aggregate = mcmp.Aggregate;
            }
            else if (Type == Types.Expression && mcmp.Expression != null)
            {
                mcmp.Expression = mcmp.Expression;
            }

            mcmp.Name = Name;

            return mcmp;
        }
    }

    /// <summary>
    /// The name indexer returns the first part whose Name matches, or null if none does. IndexOf
    /// returns the position of the first match, or -1 when nothing matches.
    /// </summary>
    public class MicroChartMemberPartCollection : SerialisableObjectCollection<MicroChartMemberPart>
    {
        public MicroChartMemberPartCollection()
            : base("microchartparts")
        {
        }

        public MicroChartMemberPart this[string name]
        {
            get { return this.FirstOrDefault(p => p.Name == name); }
        }

        public int IndexOf(string Name)
        {
            return FindIndex(part => part.Name == Name);
        }
    }
}
