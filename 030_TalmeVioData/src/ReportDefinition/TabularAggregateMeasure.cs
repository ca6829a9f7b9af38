/*
 * Describes a calculated member that aggregates a table, column or hierarchy, and saves it as a
 * "tabularaggregatemeasure" element of text children. Optional names are written only when
 * non-empty. The aggregate type and solve order are written with the invariant culture so
 * ReadElementContentAsInt can parse them in any locale. ReadXml reads children in any order.
 * CopyFrom copies every field, including the inherited caption, unique name and solve order.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.ReportDefinition
{
    public class TabularAggregateMeasure : CalculatedMember
    {
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public string HierarchyUniqueName { get; set; }
        public TabularAggregateTypes Aggregate { get; set; }
        public string FormatString { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("tabularaggregatemeasure");

            writer.WriteElementString("uniquename", UniqueName);
            writer.WriteElementString("caption", Caption);

            // Empty names are not written, so on a fresh instance an empty TableName reads back as
            // null.
            if (!TableName.IsNullOrEmpty())
            {
                writer.WriteElementString("table", TableName);
            }
            if (!ColumnName.IsNullOrEmpty())
            {
                writer.WriteElementString("column", ColumnName);
            }
            if (!HierarchyUniqueName.IsNullOrEmpty())
            {
                writer.WriteElementString("hier", HierarchyUniqueName);
            }
            // The enum is stored as its integer value: renaming enum members keeps files readable,
            // but renumbering them changes what saved files mean.
            writer.WriteElementString("agg", ((int)Aggregate).ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("solveorder", SolveOrder.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!FormatString.IsNullOrEmpty())
            {
                writer.WriteElementString("formatstring", FormatString);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the start tag and returns after its end tag. Each
        /// ReadElementContentAs call moves past its own element, so these cases need no extra Read.
        /// Unknown child elements are skipped whole.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "tabularaggregatemeasure")
                throw new Exception("Unexpected Node");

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
                    case "tabularaggregatemeasure":
                        reader.Read();
                        return;

                    case "uniquename":
                        UniqueName = reader.ReadElementContentAsString();
                        break;

                    case "caption":
                        Caption = reader.ReadElementContentAsString();
                        break;

                    case "table":
                        TableName = reader.ReadElementContentAsString();
                        break;

                    case "column":
                        ColumnName = reader.ReadElementContentAsString();
                        break;

                    case "hier":
                        HierarchyUniqueName = reader.ReadElementContentAsString();
                        break;

                    case "agg":
                        // The cast accepts any integer, whether or not it names a defined
                        // aggregate type.
                        Aggregate = (TabularAggregateTypes)reader.ReadElementContentAsInt();
                        break;

                    case "solveorder":
                        SolveOrder = reader.ReadElementContentAsInt();
                        break;

                    case "formatstring":
                        FormatString = reader.ReadElementContentAsString();
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        public override string ToString()
        {
            return Caption;
        }

        public void CopyFrom(TabularAggregateMeasure source)
        {
            Caption = source.Caption;
            UniqueName = source.UniqueName;
            TableName = source.TableName;
            ColumnName = source.ColumnName;
            HierarchyUniqueName = source.HierarchyUniqueName;
            Aggregate = source.Aggregate;
            SolveOrder = source.SolveOrder;
            FormatString = source.FormatString;
        }
    }
}
