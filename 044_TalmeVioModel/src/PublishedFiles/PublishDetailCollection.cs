using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;

using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents the collection of languages for names and descriptions
	/// </summary>
	public class PublishDetailCollection : List<PublishDetail>, ISerialisableObject, IXmlSerializable
	{
		/// <summary>
		/// Returns the name and description for a particular two letter language id
		/// </summary>
		/// <param name="LanguageID">The two letter language ID</param>
		/// <returns></returns>
		public PublishDetail this[string LanguageID]
		{
			get
			{
				// Language IDs are compared by exact, case-sensitive match, and only the first
				// match is returned, so duplicates after it are never seen. A null is returned
				// when nothing matches.
				return this.FirstOrDefault(detail => detail.LanguageID == LanguageID);
			}
		}

		/// <summary>
		/// Gets/sets the xml inside this collection, according to the standard TalmeVio serialisation
		/// </summary>
		public string Xml
		{
			get { return SerialisableObject.GetXml(this); }
			set { SerialisableObject.SetXml(this, value); }
		}

		/// <summary>
		/// Loads the XML from the specified file
		/// </summary>
		/// <param name="Path">The Path to the file</param>
		public void LoadXml(string Path)
		{
			SerialisableObject.LoadXml(this, Path);
		}

		/// <summary>
		/// Saves the XML to the specified file
		/// </summary>
		/// <param name="Path">The Path to the file</param>
		public void SaveXml(string Path)
		{
			SerialisableObject.SaveXml(this, Path);
		}
		#region IXmlSerializable Members


		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Writes the xml:
		/// <code>
		/// <![CDATA[
		/// <publishdetails>
		///    <publishdetail> 
		///    </publishdetail>*
		/// </publishdetails>]]>
		/// </code>
		/// </summary>
		/// <param name="writer"></param>
		public void WriteXml(XmlWriter writer)
		{

			writer.WriteStartElement("publishdetails");

			foreach (PublishDetail det in this)
			{
				det.WriteXml(writer);
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads the xml from a <see cref="T:XmlReader"/> stream and rebuilds the object as required
		/// </summary>
		/// <param name="reader">The reader containing the XML</param>
		public void ReadXml(XmlReader reader)
		{

			// The collection is cleared first, so reading replaces the existing entries instead of
			// appending to them.
			this.Clear();

			if (reader.LocalName != "publishdetails")
				throw new Exception("Unexpected Node");
			// An empty publishdetails element is consumed here, and the collection stays empty.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();	// the header line

			while (true)
			{
				// The loop ends on the closing tag. Every other node is handed to
				// PublishDetail.ReadXml, which throws on anything that isn't a publishdetail.
				if (reader.LocalName == "publishdetails")
				{
					reader.Read();
					break;
				}

				// Each entry is added before it is read, so it stays in the list even if reading
				// throws partway through.
				PublishDetail det = new PublishDetail();
				Add(det);

				det.ReadXml(reader);
			}
		}
		#endregion

		/// <summary>
		/// Gets the name for a particular culture, or Default if that's not available
		/// </summary>
		/// <param name="currentCulture"></param>
		/// <param name="strDefaultName"></param>
		/// <returns></returns>
		public string GetName(System.Globalization.CultureInfo currentCulture, string strDefaultName)
		{
			if (currentCulture != null)
			{
				// The lookup uses the two-letter ISO code, so "en-GB" and "en-US" both resolve to
				// "en".
				PublishDetail det = this[currentCulture.TwoLetterISOLanguageName];
				// An empty localized name falls back to the default name.
				if (det != null && !StringExtensions.IsNullOrEmpty(det.Name))
					return det.Name;
			}

			return strDefaultName;
		}

		/// <summary>
		/// Gets the description for a particular culture, or Default if that's not available
		/// </summary>
		/// <param name="currentCulture"></param>
		/// <param name="strDefaultDescription"></param>
		/// <returns></returns>
		public string GetDescription(System.Globalization.CultureInfo currentCulture, string strDefaultDescription)
		{
			if (currentCulture != null)
			{
				PublishDetail det = this[currentCulture.TwoLetterISOLanguageName];
				// This differs from GetName: a matching entry's description is returned even when
				// it is null or empty, so the default applies only when there is no entry for the
				// language.
				if (det != null)
					return det.Description;
			}

			return strDefaultDescription;
		}
	}
}
