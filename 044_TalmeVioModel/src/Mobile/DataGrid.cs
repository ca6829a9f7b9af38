using System;
using System.Collections.Generic;

using System.Xml;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Mobile
{
	/// <summary>
	/// Represents a Data grid for sync, containing rows and columns. Why don't we just use a datatable? DataTables are
	/// inefficient and contain too much unnecessary information.
	/// </summary>
	public class DataGrid : SerialisableObject
	{
		/// <summary>
		/// Constructor for the DataGrid class
		/// </summary>
		public DataGrid()
		{
			// Both lists are created once here and have private setters, so callers can rely on
			// them never being null.
			Columns = new List<Column>();
			Rows = new List<DataRow>();
		}

		/// <summary>
		/// Gets the list of columns in the grid (top to bottom)
		/// </summary>
		public List<Column> Columns { get; private set; }
		/// <summary>
		/// Gets the list of rows in the grid (top to bottom)
		/// </summary>
		public List<DataRow> Rows { get; private set; }

		/// <summary>
		/// Reads xml of the form
		/// <code>
		/// <![CDATA[
		/// <datagrid>
		///     <rows>
		///         <row>
		///             <cells>
		///                 <cell>
		///                     <value>
		///                     </value>
		///                 </cell>
		///             </cells>
		///          </row>
		///     </rows
		///     <columns>
		///         <column>
		///             <name>
		///             </name>
		///             <width>
		///             </width>
		///         </column>
		///     </columns>
		/// </datagrid>]]>
		/// </code>
		/// </summary>
		/// <param name="reader">xml reader containing xml</param>
		
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "datagrid")
				throw new Exception("Unexpected Node");
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();	// the header line

			// Clear the collections
			Rows.Clear();
			Columns.Clear();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "datagrid":
						reader.Read();
						return;

					// The wrapper elements are stepped into, so rows and columns are read in
					// whatever order they appear.
					case "rows":
					case "columns":
						reader.Read();
						break;

					case "column":
						Column column = new Column();
						column.ReadXml(reader);

						Columns.Add(column);
						break;

					case "row":
						DataRow row = new DataRow();
						row.ReadXml(reader);

						Rows.Add(row);
						break;

					// Unknown nodes, including whitespace and end tags, are stepped over one node
					// at a time.
					default:
						reader.Read();
						break;
				}
			}
		}

		/// <summary>
		/// Writes intermediary objects to an xml stream
		/// </summary>
		/// <param name="writer">The xml stream to write to</param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("datagrid");

			// Columns are written before rows, but the reader accepts either order.
			writer.WriteStartElement("columns");
			foreach (Column column in Columns)
			{
				column.WriteXml(writer);
			}
			writer.WriteEndElement();

			writer.WriteStartElement("rows");
			foreach (DataRow row in Rows)
			{
				row.WriteXml(writer);
			}
			writer.WriteEndElement();

			writer.WriteEndElement();
		}
	}
}
