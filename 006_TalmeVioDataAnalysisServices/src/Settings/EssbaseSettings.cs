/*
 * Holds the Essbase caption and unique-name options and moves them to and from the essbasesettings
 * XML element; WriteXml stores the enum by its name and ReadXml parses that name back.
 */
using System;
using System.Xml;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.AnalysisServices.Settings
{
	/// <summary>
	/// Essbase accessor settings: how member captions are shown and whether unique names always
	/// carry the hierarchy. Stored in the user settings as the essbasesettings element.
	/// </summary>
	public class EssbaseSettings : SerialisableObject
	{
		public enum CaptionTypes
		{
			Caption,
			Alias,
			MemberName,
			DescriptionThenName,
			UniqueNameAlone
		}

		public bool EnsureHierarchyInUniqueNames { get; set; }

		public CaptionTypes CaptionType { get; set; }

		/// <summary>
		/// An empty essbasesettings element leaves both properties unchanged, and unknown children
		/// are skipped.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "essbasesettings") { throw new Exception("Unexpected Node"); }

			if (reader.IsEmptyElement) { reader.Read(); return; }

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "essbasesettings":
						reader.Read();
						return;
					case "ensurehierarchyinuniquenames": EnsureHierarchyInUniqueNames = IsTrue(reader.ReadElementContentAsString()); break;
					// Enum.Parse is case-sensitive and throws on an unknown name; it also accepts
					// a number, so "2" yields MemberName.
					case "captiontype": CaptionType = (CaptionTypes)System.Enum.Parse(typeof(CaptionTypes), reader.ReadElementContentAsString()); break;
					default: reader.Skip(); break;
				}
			}
		}

		/// <summary>
		/// Both children are always written, so a later read sets both properties.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("essbasesettings");
			writer.WriteElementString("ensurehierarchyinuniquenames", BoolToString(EnsureHierarchyInUniqueNames));
			writer.WriteElementString("captiontype", CaptionType.ToString());
			writer.WriteEndElement();
		}
	}
}
