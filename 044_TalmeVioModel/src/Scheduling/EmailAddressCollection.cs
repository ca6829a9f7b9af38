namespace TalmeVio.Model.Scheduling
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using TalmeVio.Xml.Serialization;

	/// <summary>
	/// Collection of email addresses
	/// </summary>
	public class EmailAddressCollection : SerialisableObjectCollection<EmailAddress>
	{
		/// <summary>
		/// Inistalises the object
		/// </summary>
		public EmailAddressCollection(string xmlNodeName) : base(xmlNodeName)
		{
		}

		/// <summary>
		/// Inistalises the object
		/// </summary>
		public EmailAddressCollection() : this("emailAddresses")
		{
		}

		/// <summary>
		/// Returns a flat string of all the email addresses.  Useful for showing in a read only textbox
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Sorted alphabetically ignoring case and one per line; an entry with a null Email
			// throws here.
			return (from r in this
					select r.Email.Address).OrderBy(s=>s, StringComparer.CurrentCultureIgnoreCase).Join(";" + System.Environment.NewLine);
		}

		/// <summary>
		/// Enumerates recipients from a colon or semi colon separate list string
		/// </summary>
		/// <returns></returns>
		public static IEnumerable<EmailAddress> GetRecipients(string text)
		{
			return
			from address in text.Split(new char[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
			select new EmailAddress
			{
				// The entries are not trimmed, and the MailAddress constructor throws on invalid
				// text when the result is enumerated.
				Email = new System.Net.Mail.MailAddress(address)
			};
		}
	}
}
