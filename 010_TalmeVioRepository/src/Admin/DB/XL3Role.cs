/*
 * Carries a database role's name to and from an xl3role XML element, and XL3RoleCollection holds
 * several such roles.
 */
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Repository.Admin.DB
{
	/// <summary>
	/// Represents a database role
	/// </summary>
	public class XL3Role : SerialisableObject
	{
		public string Name { get; set; }

		public XL3Role()
		{
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"xl3role");
			writer.WriteElementString(@"name", Name);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"xl3role")
				throw new System.Exception(@"Unexpected Node");

			// An empty xl3role element leaves Name null and only moves the reader on.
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
					case "xl3role":
						reader.Read();
						return;

					case "name":
						Name = reader.ReadElementContentAsString();
						break;

					// Skipping unknown children lets the read get past any extra elements around
					// name.
					default:
						reader.Skip();
						break;
				}
			}
		}
	};

	public class XL3RoleCollection : SerialisableObjectCollection<XL3Role>
	{
		public XL3RoleCollection()
			: base(@"xl3role")
		{
		}
	}
}
