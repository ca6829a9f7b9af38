/*
 * Stores the script of a view, function, procedure or trigger as a name, a schema, a header text
 * and a body text, plus the permissions granted on it, and moves these to and from an
 * xl3textobject element. XL3TextObjectCollection holds several of them, and XL3Table and
 * XL3Database use it for triggers, views, functions and procedures.
 */
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Repository.Admin.DB
{
	/// <summary>
	/// XL3 Text Object for functions, procedures, views or triggers
	/// </summary>
	public class XL3TextObject : SerialisableObject
	{
		public string Name { get; set; }
		public string TextBody { get; set; }
		public string TextHeader { get; set; }
		public XL3PermissionCollection Permissions { get; private set; }
		public string Schema { get; set; }
		public int SortOrder { get; set; }

		public XL3TextObject()
		{
			Permissions = new XL3PermissionCollection();
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"xl3textobject");
			writer.WriteElementString(@"name", Name);
			writer.WriteElementString(@"schema", Schema);
			writer.WriteElementString(@"textbody", TextBody);
			writer.WriteElementString(@"textheader", TextHeader);
			// Permissions sit in an xl3permissions wrapper, which ReadXml hands back to the
			// permission collection when it meets that name.
			Permissions.WriteXml(writer, @"xl3permissions", false);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"xl3textobject")
				throw new System.Exception(@"Unexpected Node");

			// An empty element leaves Permissions as the empty collection made in the constructor.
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
					case "xl3textobject":
						reader.Read();
						return;

					case "name":
						Name = reader.ReadElementContentAsString();
						break;

					case "schema":
						Schema = reader.ReadElementContentAsString();
						break;

					case "textbody":
						TextBody = reader.ReadElementContentAsString();
						break;
					case "textheader":
						TextHeader = reader.ReadElementContentAsString();
						break;

					case @"xl3permissions":
						Permissions.ReadXml(reader);
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}
	}

	public class XL3TextObjectCollection : SerialisableObjectCollection<XL3TextObject>
	{
		public XL3TextObjectCollection()
			: base(@"xl3textobject")
		{
		}
	}
}
