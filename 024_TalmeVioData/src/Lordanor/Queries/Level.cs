using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml;

namespace TalmeVio.Data.Lordanor.Queries
{
	[Serializable]
	[DebuggerDisplay("{Number} - {Relationship}")]
	public class Level : HierarchicalSpecObject
	{
		/// <summary>How many levels down from the root</summary>
		public int Number { get; set; }

		/// <summary>How the members are related to this level</summary>
		public RelationshipTypes Relationship { get; set; }

		/// <summary>Writes the class as xml</summary>
		/// <param name="writer">The XmlWriter</param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("Level");

			// Invariant culture keeps the number readable the same way under any locale.
			writer.WriteAttributeString("Number", Number.ToString(CultureInfo.InvariantCulture));
			// The enum name is written, so renaming a member changes the XML.
			writer.WriteAttributeString("Relationship", Relationship.ToString());

			writer.WriteEndElement();
		}
	}
}
