using System;
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Mobile
{
	///<summary>
	/// Represents a member from a Slicer.
	///</summary>
	public class SlicerMember : SerialisableObject
	{

		/// <summary>
		/// Constructor for the SlicerMember class.
		/// </summary>
		public SlicerMember()
		{ }

		/// <summary>
		/// Constructor for the SlicerMember class, taking the key and caption to populate this object.
		/// </summary>
		/// <param name="key">Unique Key</param>
		/// <param name="caption">Description</param>
		public SlicerMember(string key, string caption) : this()
		{
			Key = key;
			Caption = caption;
		}

		/// <summary>
		/// Key - unique identifier of the member.
		/// </summary>
		public string Key { get; set; }

		/// <summary>
		/// User facing description of the slicer member.
		/// </summary>
		public string Caption { get; set; }

		/// <summary>
		/// Reads this object from an xml tree, tagged with &lt;slicermember&gt;.
		/// </summary>
		/// <param name="reader">The <c>XmlReader</c> to read from.</param>
		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "slicermember")
				throw new Exception("Unexpected Node");
			// An empty slicermember element leaves Key and Caption unchanged.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();	// the header line

			while (true)
			{
				switch (reader.LocalName)
				{
					case "slicermember":
						reader.Read();
						return;

					case "key":
						Key = reader.ReadElementContentAsString();
						break;

					case "caption":
						Caption = reader.ReadElementContentAsString();
						break;

					default:
						reader.Read();
						break;
				}
			}
		}

		/// <summary>
		/// Writes this object to an xml tree, tagged in &lt;slicermember&gt;.
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("slicermember");
			// Both elements are always written, so null values come out as empty elements.
			writer.WriteElementString("key", this.Key);
			writer.WriteElementString("caption", this.Caption);
			writer.WriteEndElement();
		}
	}
}
