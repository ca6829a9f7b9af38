/*
 * Holds the settings for a breakout on one hierarchy and moves them to and from a
 * "quickbreakoutdef" XML element. The constructor sets the defaults, ReadXml overwrites only the
 * fields whose child elements appear, and WriteXml writes every field back under fixed element
 * names. IsValid reports whether the loaded or edited settings can be used.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;
using MemberSelection = TalmeVio.Data.ReportDefinition.MemberSelection;
using MemberSelectionCollection = TalmeVio.Data.ReportDefinition.MemberSelectionCollection;

namespace TalmeVio.Model
{
	public class BreakoutDefinition : SerialisableObject
	{
		public string HierarchyUniqueName { get; set; }
		public bool DoTop { get; set; }
		public bool ExcludeZero { get; set; }
		public bool ExcludeNull { get; set; }
		public bool ShowOthers { get; set; }
		public int Count { get; set; }
		/// <summary>
		/// Alias for 'members' element in file output.   Corresponds to Data.ReportDefinition.Name member selections
		/// </summary>
		public MemberSelectionCollection MemberSelections { get; private set; }

		/// <summary>
		/// A new instance is not valid yet, because HierarchyUniqueName is null and
		/// MemberSelections starts empty.
		/// </summary>
		public BreakoutDefinition()
		{
			DoTop = true;
			ExcludeNull = true;
			ExcludeZero = false;
			ShowOthers = true;
			Count = 10;
			MemberSelections = new MemberSelectionCollection("memberselections");
		}

		/// <summary>
		/// Whether the definition is valid, the hierarchy needs to be set and the count must not be &lt;= 0
		/// </summary>
		public bool IsValid
		{
			get
			{
				// Along with the hierarchy and count checks, at least one member selection is
				// required. For example, Count 10 with an empty collection still gives false.
				if (string.IsNullOrEmpty(HierarchyUniqueName) || Count <= 0 ||
				    MemberSelections.Count == 0)
					return false;
				return true;
			}
		}

		/// <summary>
		/// De-Serialises
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "quickbreakoutdef")
				throw new Exception("Unexpected Node");
			// For "<quickbreakoutdef/>", the reader moves past the element and every default stays
			// as it was.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}
			reader.Read();

			// The loop ends only on the closing "quickbreakoutdef" tag. There, an empty hierarchy
			// string becomes null, so IsValid treats it the same as a missing one.
			while (true)
			{
				switch (reader.LocalName)
				{
					case "quickbreakoutdef":
						{
							reader.Read();
							if (HierarchyUniqueName == "")
								HierarchyUniqueName = null;
							return;
						}
					case "dimension":
						{
							HierarchyUniqueName = reader.ReadElementContentAsString();
							break;
						}
					// "dimension" and "hierarchy" set the same property, so whichever comes later
					// in the element wins.
					case "hierarchy":
						{
							HierarchyUniqueName = reader.ReadElementContentAsString();
							break;
						}
					case "dotop":
						{
							DoTop = IsTrue(reader.ReadElementContentAsString());
							break;
						}
					case "excludezero":
						{
							ExcludeZero = IsTrue(reader.ReadElementContentAsString());
							break;
						}
					case "excludenull":
						{
							ExcludeNull = IsTrue(reader.ReadElementContentAsString());
							break;
						}
					case "showothers":
						{
							ShowOthers = IsTrue(reader.ReadElementContentAsString());
							break;
						}
					case "count":
						{
							Count = reader.ReadElementContentAsInt();
							break;
						}
					// Each match replaces the collection, so only the last member list read is
					// kept.
					case "memberselections":
					case "members":
						{
							MemberSelections = new MemberSelectionCollection("memberselections");
							((SerialisableAbstractObjectCollection<MemberSelection>)MemberSelections).ReadXml(reader);
							break;
						}
					default:
						{
							// Skip moves past an unknown element together with all of its
							// children.
							reader.Skip();
							break;
						}
				}
			}
		}

		/// <summary>
		/// Serialises object into an XML
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("quickbreakoutdef");

			// The hierarchy is always written as "hierarchy", never as "dimension".
			writer.WriteElementString("hierarchy", HierarchyUniqueName);
			writer.WriteElementString("dotop", BoolToString(DoTop));
			writer.WriteElementString("excludezero", BoolToString(ExcludeZero));
			writer.WriteElementString("excludenull", BoolToString(ExcludeNull));
			writer.WriteElementString("showothers", BoolToString(ShowOthers));
			writer.WriteElementString("count", Count.ToString());
			((SerialisableAbstractObjectCollection<MemberSelection>)MemberSelections).WriteXml(writer);

			writer.WriteEndElement();
		}
	}
}
