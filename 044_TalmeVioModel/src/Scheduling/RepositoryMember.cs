namespace TalmeVio.Model.Scheduling
{
	using System;
	using System.Xml;
	using TalmeVio.Xml.Serialization;

	/// <summary>
	/// Object to use for combining a user and distribution group, as the collection members of a distribution list
	///  uses RepositoryMember, which contains friendly name and combined id
	/// </summary>
	public class RepositoryMember : SerialisableObject
	{
		/// <summary>
		/// Gets and sets the repository member type for this item
		/// </summary>
		public string MemberType { get; set; }
		/// <summary>
		/// Gets and sets the id of this repository member (required to determine what type it is
		/// </summary>
		public int MemberID { get; set; }
		/// <summary>
		/// Which contains friendly name 
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// Compare based on the MemberType and MemberID
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			// Display name is ignored, so two members with the same type and id are equal even if
			// their names differ.
			RepositoryMember other = obj as RepositoryMember;
			return other != null && this.MemberType == other.MemberType && this.MemberID == other.MemberID;
		}

		/// <summary>
		/// Hash based on the MemberType and MemberID, consistent with Equals
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			unchecked
			{
				return (MemberID * 397) ^ (MemberType != null ? MemberType.GetHashCode() : 0);
			}
		}

		/// <summary>
		/// Read complete list of items, from xml
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			// Any other element name throws, so the caller must position the reader on a
			// "repomember" start element.
			if (reader.LocalName != "repomember")
			{
				throw new Exception("Unexpected Node");
			}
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
					// Reaching the same name again means the end element, which is consumed before
					// returning.
					case "repomember":
						// EndElement - don't read
						reader.Read();
						return;
					case "type":
						MemberType = reader.ReadElementContentAsString();
						break;
					case "id":
						// Throws when the content is not a valid integer.
						MemberID = reader.ReadElementContentAsInt();
						break;
					case "displayname":
						DisplayName = reader.ReadElementContentAsString();
						break;
					default:
						// Unknown child elements are skipped so newer files still load.
						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// Write complete list of items, to xml
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("repomember");
			writer.WriteElementString("type", MemberType);
			writer.WriteElementString("id", MemberID.ToString());
			writer.WriteElementString("displayname", DisplayName);
			writer.WriteEndElement();
		}
	}
}
