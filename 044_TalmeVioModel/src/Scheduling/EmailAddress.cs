namespace TalmeVio.Model.Scheduling
{
	using System.Diagnostics;
	using System.Net.Mail;
	using System.Xml;
	using TalmeVio.Xml.Serialization;

	/// <summary>
	/// Represents an email address that can be serialised into xml.  It also supports a "name" attribute that can be used
	/// to store more rich email address details, such as "Jane Doe &lt;jane.doe@example.com&gt;", rather than just "jane.doe@example.com" 
	/// </summary>
	[DebuggerDisplay("{Email}")]
	public class EmailAddress : SerialisableObject
	{
		/// <summary>
		/// Name of the xml element to serialise as
		/// </summary>
		private string _xmlElementName = "email";

		public EmailAddress()
		{
			// A new instance starts with no address.
			Clear();
		}

		/// <summary>
		/// Provide a name to the xml element to serialise as
		/// </summary>
		/// <param name="xmlElementName"></param>
		public EmailAddress(string xmlElementName) : this()
		{
			// Lets the same type be stored under other element names; ReadXml expects the same
			// name.
			this._xmlElementName = xmlElementName;
		}

		/// <summary>
		/// Reset all email data in this instance
		/// </summary>
		public void Clear()
		{
			this.Email = null;
		}

		/// <summary>
		/// Gets or sets the email address, specified using the MailAddress type.  Produces
		/// POCO like experience and all helper actions that can be found within MailAddress.
		/// </summary>
		public MailAddress Email { get; set; }

		#region IXmlSerializable Members
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != this._xmlElementName)
			{
				throw new System.Exception("Unexpected Node");
			}
			// Cleared first so that an element with no address leaves Email null.
			Clear();
			// Recorded before the attribute loop moves the reader off the element.
			bool isEngineElement = reader.IsEmptyElement;
			string name = null, address = null;
			while (reader.MoveToNextAttribute())
			{
				// Matches on the local name, so prefixed attributes are also read.
				switch (reader.LocalName)
				{
					case "name":
						name = reader.Value;
						break;
					case "address":
						address = reader.Value;
						break;
				}
			}
			// A blank address gives no MailAddress; an invalid one makes the MailAddress
			// constructor throw a FormatException.
			if (!string.IsNullOrWhiteSpace(address))
			{
				if (!string.IsNullOrWhiteSpace(name))
				{
					this.Email = new MailAddress(address, name);
				}
				else
				{
					this.Email = new MailAddress(address);
				}
			}
			if (isEngineElement)
			{
				reader.Read();
				return;
			}
			reader.Read();
			while (true)
			{
				if (reader.LocalName == this._xmlElementName)
				{
					reader.Read();
					return;
				}
				else
				{
					// Recover by just ignoring an unknown element
					reader.Skip();
				}
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			// An empty entry writes no element at all.
			if (this.Email == null)
			{
				return;
			}
			writer.WriteStartElement(this._xmlElementName);
			writer.WriteAttributeString("address", Email.Address);
			if (!string.IsNullOrEmpty(Email.DisplayName))
			{
				writer.WriteAttributeString("name", Email.DisplayName);
			}
			writer.WriteEndElement();
		}
		#endregion
	}
}
