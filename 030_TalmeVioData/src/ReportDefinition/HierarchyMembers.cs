using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// A class that can hold the required information to specify
	/// a Selection on the hierarchy, rather than specific members.
	/// ie [abc].[Hierarchy] returns all the members in the hierarchy
	/// at the time of retrieval.
	/// </summary>
	public class HierarchyMembers : SelectionItem
	{
		/// <summary>
		/// A selection of all members of the hierarchy at retrieval time. Only the
		/// calculated-members flag is stored, as an attribute.
		/// </summary>
		public bool IncludedCalculatedMembers { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("hierarchymembers");
			writer.WriteAttributeString("includedcalculatedmembers", SerialisableObject.BoolToString(IncludedCalculatedMembers));
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "hierarchymembers") throw new Exception("Unexpected Node");

			// IsEmptyElement must be read before moving onto the attributes, because
			// MoveToNextAttribute leaves the reader on an attribute node.
			var isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "includedcalculatedmembers": IncludedCalculatedMembers = IsTrue(reader.Value); break;
				}
			}

			if (isEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "hierarchymembers":
						{
							reader.Read();
							return;
						}
					default:
						// Child elements are ignored. Only the closing element ends the loop.
						reader.Skip();
						break;
				}
			}
		}

		internal void CopyFrom(HierarchyMembers src)
		{
			IncludedCalculatedMembers = src.IncludedCalculatedMembers;
		}
	}
}
