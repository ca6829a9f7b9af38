namespace TalmeVio.Model.Scheduling
{
	using System;
	using System.Globalization;
	using System.Xml;
	using TalmeVio.Collections;
	using TalmeVio.Xml.Serialization;

	/// <summary>
	/// Information about a user added to the repository
	/// </summary>
	public class RepositoryUser : RepositoryMember
	{
		/// <summary>
		/// Initializes object
		/// </summary>
		public RepositoryUser()
		{
			// Default to the culture of the server, which is much better than invariant
			Locale = new CultureInfo(CultureInfo.CurrentCulture.Name);
			// The dictionary is serialised under an "otherfields" element.
			OtherFields = new SerialisableDictionary<string, string>("otherfields");
		}

		/// <summary>
		/// Gets or sets email address (22.3+)
		/// </summary>
		public string EmailAddress { get; set; }
		/// <summary>
		/// Gets or sets locale (22.3+)
		/// </summary>
		public CultureInfo Locale { get; set; }
		/// <summary>
		/// Gets or sets NT/ADS user ID (22.3+)
		/// </summary>
		public string UserID { get; set; }
		/// <summary>
		/// Gets the collection of datasourcekey/userid or other key value pairs
		/// </summary>
		public SerialisableDictionary<string, string> OtherFields { get; private set; }

		/// <summary>
		/// Write complete list of items, to xml
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			// The base member data is written as a nested "repomember" element inside "repouser".
			writer.WriteStartElement("repouser");
			// Always written, even when null, unlike userid and locale.
			writer.WriteElementString("emailaddress", this.EmailAddress);
			if (UserID != null)
			{
				writer.WriteElementString("userid", UserID);
			}
			if (Locale != null)
			{
				writer.WriteElementString("locale", Locale.Name);
			}
			OtherFields.WriteXml(writer);
			base.WriteXml(writer);
			writer.WriteEndElement();
		}

		/// <summary>
		/// Read complete list of items, from xml
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "repouser")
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
					case "repouser":
						// EndElement - don't read
						reader.Read();
						return;
					case "emailaddress":
						EmailAddress = reader.ReadElementContentAsString();
						break;
					case "userid":
						UserID = reader.ReadElementContentAsString();
						break;
					case "otherfields":
						// Cleared first so that loading replaces any earlier entries instead of
						// adding to them.
						OtherFields.Clear();
						OtherFields.ReadXml(reader);
						break;
					case "locale":
						// Throws when the stored name is not a culture known to this machine.
						Locale = new CultureInfo(reader.ReadElementContentAsString());
						break;
					case "repomember":
						// The nested element fills in MemberType, MemberID and DisplayName through
						// the base reader.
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
