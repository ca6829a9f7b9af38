/*
 * Describes a measure made by applying an aggregate function to one table column, and stores it as
 * a columnagg XML element. Table, column, aggregate and caption travel as attributes, and the
 * remaining base properties go in a nested column element, which ReadXml hands back to the base
 * class. ReadXml clears the object first, so anything missing from the XML falls back to the
 * values Clear sets.
 */
using System;
using System.Linq;
using System.Xml;
using System.Diagnostics;

namespace TalmeVio.Data.TabularDefinition
{
    /// <summary>
    /// A measure from the cube using a specific aggregation function
    /// </summary>
    [DebuggerDisplay("{Aggregate} : {TableName} - {ColumnName}")]
    public class ColumnAggregation : MeasureColumn
    {
        /// <summary>
        /// The aggregate function to use for this column
        /// </summary>
        public TabularAggregateTypes Aggregate { get; set; }

        /// <summary>
        /// Parameterless constructor for deserializing classes only
        /// </summary>
        internal ColumnAggregation()
            : base()
        {
        }

        public ColumnAggregation(string tableName, string columnName, TabularAggregateTypes agg, string caption) 
            :base(tableName,columnName)
        {
            Aggregate = agg;
            Caption = caption;
        }

        public override void Clear()
        {
            base.Clear();
            // Sum is the aggregate that stays in effect when the agg attribute is absent.
            Aggregate = TabularAggregateTypes.Sum;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("columnagg");
            writer.WriteAttributeString("tablename", TableName);
            writer.WriteAttributeString("columnname", ColumnName);
            // The aggregate is stored by its numeric enum value: an enum member with value 3 is
            // written as agg="3" and read back by the cast in ReadXml.
            writer.WriteAttributeString("agg", ((int)Aggregate).ToString());
            writer.WriteAttributeString("caption", Caption);
            base.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "columnagg")
                throw new System.Exception("Unexpected Node");

            Clear();

            var isEmptyElement = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "tablename":
                        TableName = reader.Value;
                        break;
                    case "columnname":
                        ColumnName = reader.Value;
                        break;
                    case "agg":
                        // Convert.ToInt32 throws a FormatException on non-numeric text, while an
                        // integer that matches no enum member is cast through unchecked and kept.
                        Aggregate = (TabularAggregateTypes)(Convert.ToInt32(reader.Value));
                        break;
                    case "caption":
                        Caption = reader.Value;
                        break;
                }
            }

            if (isEmptyElement)
            {
                reader.Read();
                return;
            }

            // Moves from the start tag to its first child; the loop then runs until the columnagg
            // end tag, skipping unrecognised children whole.
            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "columnagg":
                        reader.Read();
                        //END OF NODE, finish
                        return;
                    case "column":
                        base.ReadXml(reader); //read the remaining properties in the base class
                        continue;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
