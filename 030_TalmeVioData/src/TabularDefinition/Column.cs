using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;
using System.Diagnostics;

namespace TalmeVio.Data.TabularDefinition
{
    /// <summary>
    /// Base class for table columns
    /// </summary>
    [DebuggerDisplay("{TableName} - {ColumnName}")]
    public abstract class Column : SerialisableObject
    {
        /// <summary>
        /// Constructor to identify a column from the tabular model
        /// </summary>
        /// <param name="tableName">Table name</param>
        /// <param name="columnName">Column name</param>
        public Column(string tableName, string columnName)
        {
            TableName = tableName;
            ColumnName = columnName;
        }

        /// <summary>
        /// Needed for serialisation
        /// </summary>
        internal Column()
        {
        }
        
        /// <summary>
        /// Not cleared by Clear. Subclasses set it again from attributes while reading.
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// In the case of calculated columns that may include square brackets within the column name, say as a measure like '[Sale Amount] - [Big Discount]'.
        /// </summary>
        public string ColumnName { get; set; }

        public string Caption { get; set; }

        public string FormatString { get; set; }

        /// <summary>
        /// Use when column is not aggregated by default i.e. for a client sub query
        /// </summary>
        public TableFunction Function { get; set; }

        /// <summary>
        /// The display folder this column appears in when used as a measure
        /// </summary>
        public string DisplayFolder { get; set; }

        public virtual void Clear()
        {
            // Only Function and FormatString reset here. Subclasses clear their own fields after
            // calling this.
            Function = null;
            FormatString = null;
        }

        /// <summary>
        /// Order in which the query builder will generate the columns (if not explicitly ordered by SQL)
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// The datatype of the expression resulting in the column
        /// </summary>
        public DataTypes DataType { get; set; }
        
        /// <summary>
        /// Base method overriden in child classes
        /// </summary>
        /// <param name="writer"></param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("column");
            // Null values are left out entirely, and ReadXml then leaves them at their cleared
            // defaults.
            if (FormatString != null)
                writer.WriteElementString("format", FormatString);
            if (Function != null)
            {
                // The function is wrapped in its own element, so reading needs a Read on each side
                // of TableFunction.ReadNew.
                writer.WriteStartElement("function");
                Function.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "column")
                throw new System.Exception("Unexpected Node");

            // An empty column element carries no format or function, so nothing more is read.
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
                    // Parent elements hand over with the reader on this element. Its end tag marks
                    // the end of the base data.
                    case "column":
                        reader.Read();
                        //END OF NODE, finish
                        return;
                    case "format":
                        FormatString = reader.ReadElementContentAsString();
                        continue;
                    case "function":
                        reader.Read();
                        Function = TableFunction.ReadNew(reader);
                        // Moves past the closing function tag, assuming ReadNew leaves the reader
                        // on it.
                        reader.Read();

                        continue;
                    default:
                        reader.Skip();
                        break;
                }

            }
        }
    }
}
