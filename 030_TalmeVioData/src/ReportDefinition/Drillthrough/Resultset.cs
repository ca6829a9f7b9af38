/*
 * Describes the result set of a drill-through request and its XML form. A ResultsetDefinition
 * holds an optional MDX override variable, a drill-through type and a collection of result
 * columns. ResultColumnCollection picks the concrete column class from each element name while
 * reading. Dimension and level columns store a unique name, caption, column part and key index as
 * attributes. Measure columns store only the unique name and caption. Every reader checks the
 * element name first, reads attributes, then skips children until its own end tag.
 */
using System;
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition.Drillthrough
{
    public class ResultsetDefinition : SerialisableObject
    {
        /// <summary>
        /// The type defaults to Standard, and the column collection is created here and never
        /// replaced.
        /// </summary>
        public ResultsetDefinition()
        {
            Columns = new ResultColumnCollection();
            DrillThroughType = DrillThroughTypes.Standard;
        }

        public IVariable<string> MDXOverride { get; set; }
        public ResultColumnCollection Columns { get; private set; }

        /// <summary>
        /// DrillThroughType is not reset, so after Clear the definition reports IsEmpty whatever
        /// type it holds.
        /// </summary>
        public void Clear()
        {
            MDXOverride = null;
            Columns.Clear();
        }

        public DrillThroughTypes DrillThroughType { get; set; }

        /// <summary>
        /// Only the override and the columns count; the drill-through type does not affect
        /// emptiness.
        /// </summary>
        public bool IsEmpty
        {
            get { return MDXOverride == null && Columns.Count == 0; }
        }

        /// <summary>
        /// The override is written through the variable's own WriteXml under the name
        /// "MDXOverride", which the reader matches on. The type is written as an invariant-culture
        /// integer. Columns are written even when there are none.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("drillthroughresultsetdefinition");

            if (MDXOverride != null)
            {
                MDXOverride.WriteXml(writer, "MDXOverride");
            }

            writer.WriteElementString("drillthroughtype",
                ((int)DrillThroughType).ToString(CultureInfo.InvariantCulture));

            Columns.WriteXml(writer);

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "drillthroughresultsetdefinition")
            {
                throw new Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read(); // <drillthroughresultsetdefinition>

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "drillthroughresultsetdefinition":
                        reader.Read(); // Move past current tag
                        return;

                    case "drillthroughtype":
                        // ReadElementContentAsInt reads the content and moves past the end tag, so
                        // the loop resumes at the next sibling. The integer is cast to the enum
                        // without a range check.
                        DrillThroughType = (DrillThroughTypes)reader.ReadElementContentAsInt();
                        break;

                    case "resultcolumns":
                        Columns.ReadXml(reader);
                        break;

                    default:
                        {
                            // Any unrecognised element goes to ReadUnknownElement. Only a variable
                            // named "MDXOverride" is kept. If that variable is not an
                            // IVariable<string>, the as cast stores null.
                            var var = ReadUnknownElement(reader) as IVariable;

                            if (var?.Name == "MDXOverride")
                            {
                                MDXOverride = var as IVariable<string>;
                            }

                            break;
                        }
                }
            }
        }
    }

    public class ResultColumnCollection : SerialisableAbstractObjectCollection<ResultColumn>
    {
        public ResultColumnCollection()
            : base("resultcolumns")
        {
        }

        /// <summary>
        /// Chooses the concrete column class from the element name. Any other name throws
        /// NotImplementedException.
        /// </summary>
        protected override ResultColumn New(XmlReader reader)
        {
            switch (reader.LocalName)
            {
                case "dimensioncolumn":
                    return new DimensionColumn();

                case "levelcolumn":
                    return new LevelColumn();

                case "measurecolumn":
                    return new MeasureColumn();
            }

            throw new NotImplementedException();
        }
    }

    public abstract class ResultColumn : SerialisableObject
    {
        public string Caption { get; set; }
    }

    public abstract class MemberColumn : ResultColumn
    {
        public enum ColumnParts
        {
            None,
            Key,
            Name,
            UniqueName
        }

        public ColumnParts Part { get; set; }

        /// <summary>
        /// -1 is the default when no key index has been read or assigned; Part likewise defaults to
        /// None.
        /// </summary>
        public int KeyIndex { get; set; } = -1;
    }

    public class DimensionColumn : MemberColumn
    {
        public string UniqueName { get; set; }

        /// <summary>
        /// Writes a self-closing element with no children: part and key index go out as
        /// invariant-culture integers next to the unique name and caption.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dimensioncolumn");
            writer.WriteAttributeString("un", UniqueName);
            writer.WriteAttributeString("cap", Caption);
            writer.WriteAttributeString("part", ((int)Part).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("keyidx", KeyIndex.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "dimensioncolumn")
            {
                throw new Exception("Unexpected Node");
            }

            var isEmpty = reader.IsEmptyElement;

            // Attributes missing from the element keep their defaults, and unknown ones are
            // ignored. A non-numeric part or keyidx makes int.Parse throw.
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "un":
                        UniqueName = reader.Value;
                        break;

                    case "cap":
                        Caption = reader.Value;
                        break;

                    case "part":
                        Part =
                            (ColumnParts)
                            int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "keyidx":
                        KeyIndex = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                }
            }

            if (isEmpty)
            {
                reader.Read();
                return;
            }

            reader.Read(); // <dimensioncolumn>

            // Any child content is skipped until the dimensioncolumn end tag, after which the
            // reader moves past it.
            while (true)
            {
                if (reader.LocalName == "dimensioncolumn")
                {
                    reader.Read(); // Move past current tag
                    return;
                }

                reader.Skip();
            }
        }
    }

    public class LevelColumn : MemberColumn
    {
        public string UniqueName { get; set; }

        /// <summary>
        /// Uses the same attribute format as the dimension column, under the element name
        /// "levelcolumn".
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("levelcolumn");
            writer.WriteAttributeString("un", UniqueName);
            writer.WriteAttributeString("cap", Caption);
            writer.WriteAttributeString("part", ((int)Part).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("keyidx", KeyIndex.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "levelcolumn")
            {
                throw new Exception("Unexpected Node");
            }

            var isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "un":
                        UniqueName = reader.Value;
                        break;

                    case "cap":
                        Caption = reader.Value;
                        break;

                    case "part":
                        Part =
                            (ColumnParts)
                            int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "keyidx":
                        KeyIndex = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                }
            }

            if (isEmpty)
            {
                reader.Read();
                return;
            }

            reader.Read(); // <levelcolumn>

            while (true)
            {
                if (reader.LocalName == "levelcolumn")
                {
                    reader.Read(); // Move past current tag
                    return;
                }

                reader.Skip();
            }
        }
    }

    public class MeasureColumn : ResultColumn
    {
        public string UniqueName { get; set; }

        /// <summary>
        /// Measure columns have no part or key index, so only the unique name and caption are
        /// written.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("measurecolumn");
            writer.WriteAttributeString("un", UniqueName);
            writer.WriteAttributeString("cap", Caption);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "measurecolumn")
            {
                throw new Exception("Unexpected Node");
            }

            var isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "un":
                        UniqueName = reader.Value;
                        break;

                    case "cap":
                        Caption = reader.Value;
                        break;
                }
            }

            if (isEmpty)
            {
                reader.Read();
                return;
            }

            reader.Read(); // <measurecolumn>

            // Children are skipped until the measurecolumn end tag, and then the reader moves past
            // it.
            while (true)
            {
                if (reader.LocalName == "measurecolumn")
                {
                    reader.Read(); // Move past current tag
                    return;
                }

                reader.Skip();
            }
        }
    }
}
