using System;
using System.Xml;

using TalmeVio.Resources;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// Stands for the hierarchy's default member; it stores no data, so its XML is an empty
	/// element.
	/// </summary>
	public class DefaultMember : SelectionItem
	{
		public DefaultMember()
		{
			Caption = "Default Member";
		}

		public override string ToString()
		{
			// The displayed text comes from resources, while Caption keeps a fixed English string.
			return TextResources.GetString("DefaultMember");
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("defaultmember");
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			// check correct node
			if (reader.LocalName != "defaultmember")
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

				// Skips any content until the closing tag, so extra children do not stop the load.
				while (true)
				{
					// process all the inner nodes
					if (reader.LocalName == "defaultmember")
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
