using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents a published files, base class used by all published file types
	/// </summary>
	public abstract class PublishedFile : SerialisableObject
	{
		private string m_XmlName;

		/// <summary>
		/// Returns the extension of the file
		/// </summary>
		public abstract string FileExtension { get; }

		/// <summary>
		/// Must be implemented to write the specific file elements (i.e The Grid)
		/// </summary>
		/// <param name="writer"></param>
		protected abstract void WriteFileElements(XmlWriter writer);
		/// <summary>
		/// Must be implemented to read the specific file elements
		/// </summary>
		/// <param name="reader"></param>
		protected abstract void ReadFileElement(XmlReader reader);

		/// <summary>
		/// Constructor that saves the XmlName for loading files
		/// </summary>
		/// <param name="XmlName"></param>
		protected PublishedFile(string XmlName)
		{
			// This element name is written as the root tag and checked again on read, so each
			// subclass must pass a unique name.
			m_XmlName = XmlName;
		}

		/// <summary>
		/// Publishing information (user, dates, version, etc)
		/// </summary>
		public PublishInfo PublicationInfo { get; set; }

		/// <summary>
		/// Writes elements required for all files
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(m_XmlName);

			// PublicationInfo must be set before writing. It is always written before the
			// type-specific elements.
			PublicationInfo.WriteXml(writer);
			WriteFileElements(writer);

			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads the xml into this object, and calls the reading of the file elements for a specific type
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != m_XmlName)
				throw new Exception("Unexpected Node");
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();	// the header element

			while (true)
			{
				// The loop ends only on the element named after this type. Any other node,
				// including publishinfo, is consumed by its own reader or by ReadFileElement.
				if (reader.LocalName == m_XmlName)
				{
					reader.Read();
					break;
				}

				if (reader.LocalName == "publishinfo")
				{
					PublicationInfo = new PublishInfo();
					PublicationInfo.ReadXml(reader);
				}
				else
				{
					ReadFileElement(reader);
				}
			}
		}
	}
}
