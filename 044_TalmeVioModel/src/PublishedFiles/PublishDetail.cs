using System;
using System.Xml;
using System.Xml.Serialization;

using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents the collection of names and descriptions that a file/folder has
	/// </summary>
	public class PublishDetail
	{
		private string m_LanguageID;
		private string m_Name;
		private string m_Description;

		/// <summary>
		/// The detail belongs to this language
		/// </summary>
		public string LanguageID
		{
			get { return m_LanguageID; }
			set { m_LanguageID = value; }
		}

		/// <summary>
		/// The name for this file/folder and language
		/// </summary>
		public string Name
		{
			get { return m_Name; }
			set { m_Name = value; }
		}

		/// <summary>
		/// The description for this file/folder and language
		/// </summary>
		public string Description
		{
			get { return m_Description; }
			set { m_Description = value; }
		}

		/// <summary>
		/// Reads the xml from a <see cref="T:XmlReader"/> stream and rebuilds the object as required
		/// </summary>
		/// <param name="reader">The reader containing the XML</param>
		public void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "publishdetail")
				throw new Exception("Unexpected Node");
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			// After the start tag is consumed, the loop reads child elements until it reaches the
			// closing publishdetail tag.
			reader.Read();	// the header line

			while (true)
			{
				switch (reader.LocalName)
				{
					case "publishdetail":
						reader.Read();
						return;

					case "name":
						Name = reader.ReadElementContentAsString();
						break;

					case "desc":
						Description = reader.ReadElementContentAsString();
						break;

					case "language":
						LanguageID = reader.ReadElementContentAsString();
						break;

					// Unknown child elements are skipped whole, so files with extra elements still
					// load.
					default:
						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// Writes the xml:
		/// <code>
		/// <![CDATA[
		/// <publishdetail>
		///     <language>
		///         en
		///     </language>
		///     <name>
		///         US&amp;A
		///     </name> 
		///     <desc>
		///         Estados unidos
		///     </desc>
		/// </publishdetail>]]></code>
		/// </summary>
		/// <param name="writer">The write to write to</param>
		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("publishdetail");

			// All three elements are always written, so null values come out as empty elements.
			writer.WriteElementString("language", LanguageID);
			writer.WriteElementString("name", Name);
			writer.WriteElementString("desc", Description);

			writer.WriteEndElement();
		}
	}
}
