/*
 * Keeps a list of column descriptions that can be built from rowset columns or from an ADO.NET
 * schema table, turned back into a schema table, and read from or written to XML. Lookup by field
 * name is a linear search. The XML form is a rowsetschema element with one column element per
 * entry, holding index, field, caption and the numeric DataType as short attributes. ReadXml
 * expects exactly the shape that WriteXml produces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;
using System.Globalization;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Stores a Schema for Rowset.
    /// Implementation is not optimal, but we don't care as little use and small objects.
    /// Ultimately, we probably want to go through ADO.NET and stop reinventing the wheel.
    /// </summary>
    public class RowsetSchema : 
        List<RowsetSchemaColumn>, 
        ISerialisableObject,
        IXmlSerializable
    {
        /// <summary>
        /// Each column is copied into a new RowsetSchemaColumn, keeping the source order.
        /// </summary>
        public static RowsetSchema FromRowsetColumns(IEnumerable<RowsetColumn> columns)
        {
            RowsetSchema result = new RowsetSchema();
            foreach (RowsetColumn col in columns)
            {
                result.AddCloneFromRowsetColumn(col);
            }
            return result;
        }

        public void AddCloneFromRowsetColumn(RowsetColumn col)
        {
            // The RowsetSchemaColumn constructor derives the CLR type from the DataType.
            this.Add(new RowsetSchemaColumn(
                index: col.Index, 
                field: col.FieldName, 
                caption: col.Caption, 
                dataType: col.DataType)
            );
        }

        /// <summary>
        /// Get one of the columns
        /// </summary>
        /// <param name="fieldName">Field name</param>
        /// <returns>Column</returns>
        public RowsetSchemaColumn this[string fieldName]
        {
            get
            {
                // Returns the first exact, case-sensitive name match, or null when there is none.
                return this.FirstOrDefault(c => c.FieldName == fieldName);
            }
        }

        /// <summary>
        /// Create a RowsetSchema from a SchemaTable
        /// </summary>
        /// <param name="schema">SchemaTable</param>
        /// <returns>New Schema</returns>
        public static RowsetSchema FromSchemaTable(DataTable schema)
        {
            RowsetSchema Result = new RowsetSchema();

            // The row's position in the schema table becomes the column index, and the column name
            // serves as both field and caption. A DBNull name becomes null.
            for (int Row = 0; Row < schema.Rows.Count; Row++)
            {
                DataRow SchemaRow = schema.Rows[Row];

                object colNameObj = SchemaRow[SchemaTableColumn.ColumnName];
                string colName = (colNameObj == null || colNameObj == DBNull.Value) ? null : (string) colNameObj;
                // A DataType cell that does not hold a Type gives null here.
                Type type = SchemaRow[SchemaTableColumn.DataType] as Type;

                Result.Add(new RowsetSchemaColumn(Row, colName, colName, type));
            }

            return Result;
        }

        /// <summary>
        /// Transform this instance into a DataTable that supports the ADO.NET Schema Table format, as retrieved by OleDbDataReader.GetSchemaTable().
        /// </summary>
        /// <returns>A DataTable that supports the ADO.NET Schema Table format (OleDbDataReader.GetSchemaTable)</returns>
        public static DataTable ToSchemaTable(IEnumerable<RowsetColumn> columns)
        {
            DataTable result = new DataTable();
            result.Columns.Add(new DataColumn(SchemaTableColumn.ColumnName, typeof (string)));
            result.Columns.Add(new DataColumn(SchemaTableColumn.DataType, typeof (Type)));
            // Only the name, type and nullability columns are produced, and every column is marked
            // as allowing nulls.
            result.Columns.Add(new DataColumn(SchemaTableColumn.AllowDBNull, typeof (bool)));

            foreach(RowsetColumn col in columns)
            {
                result.Rows.Add(new object[] 
                {
                    col.FieldName,
                    TalmeVio.Data.ConstTypes.GetType(col.DataType),
                    true
                });
            }
            
            return result;
        }

        #region ISerialisableObject Members

        /// <summary>
        /// Gets/sets XML
        /// </summary>
        public string Xml
        {
            get { return SerialisableObject.GetXml(this); }
            set { SerialisableObject.SetXml(this, value); }
        }

        #endregion

        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            // No schema is provided, as the IXmlSerializable contract allows.
            return null;
        }

        public void LoadXml(string Path)
        {
            SerialisableObject.LoadXml(this, Path);
        }

        public void SaveXml(string Path)
        {
            SerialisableObject.SaveXml(this, Path);
        }

        public virtual void ReadXml(XmlReader reader)
        {
            // The reader must be positioned on the rowsetschema element itself.
            if (reader.LocalName != "rowsetschema")
            {
                throw new Exception("Unexpected Node");
            }

            // An empty element is consumed and leaves the list unchanged.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            // Entries read here are appended; the list is not cleared first.
            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    // Meeting rowsetschema again normally means its end tag, which is consumed
                    // before returning.
                    case "rowsetschema":
                        reader.Read();
                        return;
                    case "column":
                        // Index and DataType are parsed as integers, matching WriteXml's
                        // invariant-culture output. A missing attribute makes int.Parse throw.
                        int index = int.Parse(reader.GetAttribute("i"));
                        string field = reader.GetAttribute("f");
                        string caption = reader.GetAttribute("c");
                        DataTypes type = (DataTypes) int.Parse(reader.GetAttribute("d"));
                        
                        Add(new RowsetSchemaColumn(index, field, caption, type));

                        // Column elements are written with no content, so one Read moves past each
                        // of them.
                        reader.Read();
                        break;
                    default:
                        // Whitespace and any other nodes are skipped.
                        reader.Skip();
                        break;
                }
            }
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            // The rowsetschema element is written here, and it is the element ReadXml must be
            // positioned on.
            writer.WriteStartElement("rowsetschema");

            foreach (RowsetSchemaColumn col in this)
            {
                writer.WriteStartElement("column");
                writer.WriteAttributeString("i", col.Index.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("f", col.FieldName);
                writer.WriteAttributeString("c", col.Caption);
                // The DataType enum is stored as its integer value, so renumbering DataTypes
                // changes the meaning of saved XML.
                writer.WriteAttributeString("d", ((int) col.DataType).ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        #endregion
    }
}
