/*
 * Describes a table function built from a column list plus optional row data, and saves it as a
 * "tablevalues" element. WriteXml writes the columns first and then the inherited table-function
 * state inside that element. ReadXml clears everything, then fills Columns from a "columns" child
 * and the base state from a "tblfunc" child, skipping any other child. Rows and Data are reset by
 * Clear but are not written or read here.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq.Expressions;
using System.Xml.Serialization;

namespace TalmeVio.Data.TabularDefinition
{
    public class TableValues : TableFunction
    {
        public TableValues()
        {
            Columns = new ColumnCollection();
        }
        public override void Clear()
        {
            Columns.Clear();
            Rows = null;
            Data = null;
            base.Clear();
        }
        /// <summary>
        /// Created once in the constructor and only emptied afterwards, because the setter is
        /// private; references held to it stay valid across Clear and ReadXml.
        /// </summary>
        public ColumnCollection  Columns {get; private set;}
        public List<object[]> Rows { get; set; }
        public IVariable<object[,]> Data { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("tablevalues");
            Columns.WriteXml(writer);
            base.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "tablevalues")
            {
                throw new Exception("Unexpected Node");
            }
            // Clearing before reading means a reused instance keeps nothing from earlier,
            // including Rows and Data.
            Clear();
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
                    case "tablevalues":
                        reader.Read();
                        return;
                    case "columns":
                        Columns.ReadXml(reader);
                        break;
                    case "tblfunc":
                        base.ReadXml(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
