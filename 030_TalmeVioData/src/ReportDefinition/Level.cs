using System;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// Specifies a level for the Members to be listed from:
	/// eg: <code>[Account].[Accounts].[Account_2]</code>
	/// to list all members (excluding calculations or aggregates)
	/// in the named level.
	/// </summary>
	public class Level : SelectionItem
	{
		/// <summary>
		/// The level number.
		/// </summary>
        public int Number { get; set; }

		/// <summary>
		/// Copy from another level.
		/// </summary>
		/// <param name="source"></param>
		public void CopyFrom(Level source)
		{
			// Number is copied here, but WriteXml saves only UniqueName, so Number and Caption are
			// not restored from XML.
			UniqueName = source.UniqueName;
			Caption = source.Caption;
			Number = source.Number;
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("level");
			writer.WriteElementString("un", UniqueName);
			writer.WriteEndElement();
		}

		public override string ToString()
		{
			// Falls back to the unique name while no caption is set.
			return Caption ?? UniqueName;
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "level") throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					// The loop ends only at the closing "level" element. Unknown children are
					// skipped.
					case "level":
						{
							reader.Read();
							return;
						}
					case "un":
						{
							UniqueName = reader.ReadElementContentAsString();
							break;
						}
					default:
						{
							reader.Skip();
							break;
						}
				}
			}
		}
	}
}
