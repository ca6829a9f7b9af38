/*
 * Holds one role-and-permission pair and moves it to and from an xl3permission XML element;
 * XL3PermissionCollection gathers such pairs under that item name.
 */
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Repository.Admin.DB
{
	/// <summary>
	/// Represents a database permission
	/// </summary>
	public class XL3Permission : SerialisableObject
	{
		public string Role { get; set; }
		public string Permssion { get; set; }

		public XL3Permission()
		{
		}

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement(@"xl3permission");

			writer.WriteElementString(@"role", Role);
			// The Permssion property is stored under the element name permission, and ReadXml maps
			// that name back to it.
			writer.WriteElementString(@"permission", Permssion);

			writer.WriteEndElement();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != @"xl3permission")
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
					// The closing tag ends the read, and stepping past it hands the caller the
					// next node; role and permission may appear in either order.
					case "xl3permission":
						reader.Read();
						return;

					case "role":
						Role = reader.ReadElementContentAsString();
						break;

					case "permission":
						Permssion = reader.ReadElementContentAsString();
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}
	};

	public class XL3PermissionCollection : SerialisableObjectCollection<XL3Permission>
	{
		public XL3PermissionCollection()
			: base(@"xl3permission")
		{
		}
	}
}
