using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Mobile
{
	/// <summary>
	/// Represents a row of values, from a grid or datatable
	/// </summary>
	public class DataRow : SerialisableObject
	{
		/// <summary>
		/// Represents a row of values, from a grid or datatable
		/// </summary>
		public DataRow()
		{
			Cells = new List<DataCell>();
		}

		/// <summary>
		/// Used when searching a set of union worksheets for a value, so that a subsheet, grid or column header can be found. 
		/// </summary>
		public IEnumerable<string> SearchValues
		{
			get
			{
				// Only string cells are returned, in left-to-right order. Number cells are left
				// out.
				return from c in (from c in Cells where c.IsString select c) select c.StringValue;
			}
		}

		/// <summary>
		/// The cells inside this row, from left to right
		/// </summary>
		public List<DataCell> Cells { get; private set; }

		/// <summary>
		/// Reads the xml from a <see cref="T:XmlReader"/> stream and rebuilds the object as required
		/// </summary>
		/// <param name="reader">The reader containing the XML</param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "row")
				throw new Exception("Unexpected Node");
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();	// the header line

			// Cells are cleared only for non-empty rows. An empty row element leaves any existing
			// cells as they were.
			Cells.Clear();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "row":
						reader.Read();
						return;

					// The cells wrapper is stepped into and not read as an element.
					case "cells":
						reader.Read();
						break;

					case "cell":
						DataCell cell = new DataCell();
						cell.ReadXml(reader);

						Cells.Add(cell);
						break;

					default:
						reader.Read();
						break;
				}
			}
		}

		/// <summary>
		/// Writes the row to an xml stream
		/// </summary>
		/// <param name="writer">The stream to write to</param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("row");

			writer.WriteStartElement("cells");
			foreach (DataCell cell in Cells)
			{
				cell.WriteXml(writer);
			}
			writer.WriteEndElement();
			
			writer.WriteEndElement();
		}
	}
}
