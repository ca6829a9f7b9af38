/*
 * Describes a database index and its columns as objects that write themselves to XML and read
 * themselves back. XL3Index writes its name, its column list and three settings under an xl3index
 * element, and hands the column list to an XL3IndexColumnCollection, which handles each
 * XL3IndexColumn. Both readers accept child elements in any order and skip ones they don't know,
 * so a field missing from the XML keeps its default.
 */
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Repository.Admin.DB
{
	/// <summary>
	/// Represents a column within a an index
	/// </summary>
	public class XL3IndexColumn : SerialisableObject
	{
		public string Name { get; set; }
		public bool Descending { get; set; }

		public XL3IndexColumn()
		{
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"xl3indexcolumn");

			writer.WriteElementString(@"name", Name);
			writer.WriteElementString(@"descending", SerialisableObject.BoolToString(Descending));

			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			// The caller must leave the reader on this element's start tag; any other node throws.
			if (reader.LocalName != @"xl3indexcolumn")
				throw new System.Exception(@"Unexpected Node");

			// A self-closing element carries no fields, so the reader only steps past it and every
			// property keeps its default.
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
					// This is reached on the closing tag, and stepping past it leaves the reader
					// on the node after this column, where the caller's loop expects it. Any node
					// with this name, start or end, ends the loop.
					case "xl3indexcolumn":
						reader.Read();
						return;

					case "name":
						Name = reader.ReadElementContentAsString();
						break;

					case "descending":
						Descending = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
						break;

					// Unknown elements, and whitespace between elements, are passed over so that
					// extra content does not stop the read.
					default:
						reader.Skip();
						break;
				}
			}
		}
	}

	public class XL3IndexColumnCollection : SerialisableObjectCollection<XL3IndexColumn>
	{
		public XL3IndexColumnCollection()
			: base(@"xl3indexcolumn")
		{
		}
	}

	/// <summary>
	/// Represents an index in an XL3 database
	/// </summary>
	public class XL3Index : SerialisableObject
	{
		public string Name { get; set; }
		public XL3IndexColumnCollection Columns { get; private set; }
		public bool IsUnique { get; set; }
		public bool IsClustered { get; set; }
		public int IndexType { get; set; }

		public XL3Index()
		{
			Columns = new XL3IndexColumnCollection();
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"xl3index");

			writer.WriteElementString(@"name", Name);
			// The columns are nested inside an xl3indexcolumns wrapper, the same name ReadXml
			// switches on to hand them back to the collection.
			Columns.WriteXml(writer, @"xl3indexcolumns", false);
			writer.WriteElementString(@"isunique", SerialisableObject.BoolToString(IsUnique));
			writer.WriteElementString(@"isclustered", SerialisableObject.BoolToString(IsClustered));
			writer.WriteElementString(@"indextype", IndexType.ToString());
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"xl3index")
				throw new System.Exception(@"Unexpected Node");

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
					case "xl3index":
						reader.Read();
						return;

					case "name":
						Name = reader.ReadElementContentAsString();
						break;

					case "xl3indexcolumns":
						Columns.ReadXml(reader, @"xl3indexcolumns", "xl3indexcolumn");
						break;

					case "isunique":
						IsUnique = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
						break;

					case "isclustered":
						IsClustered = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
						break;

					case "indextype":
						// Read as an int, matching the ToString written above; text that is not a
						// whole number makes the read throw.
						IndexType = reader.ReadElementContentAsInt();
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}
	}

	public class XL3IndexCollection : SerialisableObjectCollection<XL3Index>
	{
		public XL3IndexCollection()
			: base(@"xl3index")
		{
		}
	}
}
