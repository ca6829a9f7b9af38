using System;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// Stands for the hierarchy's current member; it stores no data, so its XML is an empty
	/// element.
	/// </summary>
	public class CurrentMember : SelectionItem
	{
		public CurrentMember()
		{
			Caption = "Current Member";
		}

		public override string ToString()
		{
			return "Current Member";
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("currentmember");
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			// check correct node
			if (reader.LocalName != "currentmember")
				throw new Exception("Unexpected Node");

			// check for empty element
			if (reader.IsEmptyElement)
			{
				// if empty node, just move on
				reader.Read();
				return;
			}
			else
			{
				reader.Read();

				// Skips any content until the closing tag, so older or newer files with extra
				// children still load.
				while (true)
				{
					// process all the inner nodes
					if (reader.LocalName == "currentmember")
					{
						// end of this node
						reader.Read();
						return;
					}
					else
					{
						// skip any tags we don't understand
						reader.Skip();
					}
				}
			}
		}
	}
}
