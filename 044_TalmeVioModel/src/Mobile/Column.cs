using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Mobile
{
	/// <summary>
	/// Represents a column of data.
	/// </summary>
	public class Column : SerialisableObject
	{
		/// <summary>
		/// Contructor for the column
		/// </summary>
		public Column()
		{ }

		/// <summary>
		/// Constructor for the column, taking name
		/// </summary>
		/// <param name="name">The name of the column</param>
		public Column(string name) : this()
		{
			this.Name = name;
		}

		/// <summary>
		/// The name of the column
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// The width of the column, which is an hint for the display physical size of the column contents
		/// </summary>
		public int Width { get; set; }

		/// <summary>
		/// Reads the XML for the column from a stream of the form:
		/// <code>
		/// <![CDATA[
		/// <column>
		///     <name>
		///         reader's value
		///     </name>
		///     <width>
		///     <width>
		/// </column>]]></code>
		/// </summary>
		/// <param name="reader">the stream to read from</param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "column")
				throw new Exception("Unexpected Node");
			// An empty column element leaves Name and Width unchanged.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();	// the header line

			while (true)
			{
				switch (reader.LocalName)
				{
					case "column":
						reader.Read();
						return;
					case "name":
						this.Name = reader.ReadElementContentAsString();
						break;
					case "width":
						// This throws if the width text is not an integer.
						this.Width = reader.ReadElementContentAsInt();
						break;

					default:
						reader.Read();
						break;
				}
			}
		}

		/// <summary>
		/// Writes the column to xml in the form
		/// <code>
		/// <![CDATA[
		/// <column>
		///     <name>
		///         reader's value
		///     </name>
		///     <width>
		///        <width>
		/// </column>]]></code>
		/// </summary>
		/// <param name="writer">The stream to write to</param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("column");
			writer.WriteElementString("name", this.Name);			
			// Width is written as a plain integer, which the reader parses with
			// ReadElementContentAsInt.
			writer.WriteElementString("width", this.Width.ToString());
			writer.WriteEndElement();
		}
	}
}
