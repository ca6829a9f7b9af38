/*
 * Reads and writes a NonEmpty set function as a "nonempty" element that holds the slice dimensions
 * followed by the base set-function content. Reading stops at the closing nonempty tag and skips
 * unknown children.
 */
using System;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
	public class NonEmpty : SetSliceFunction
	{

		public override string ToString()
		{
			return "NonEmpty";
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("nonempty");
			Slice.WriteXml(writer);
			base.WriteXml(writer);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "nonempty"){ throw new Exception("Unexpected Node");}

			// An empty element leaves the slice and the base content unchanged.
			if (reader.IsEmptyElement) { reader.Read(); return; }
			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "nonempty":
						reader.Read();
						return;

					case "slice":
						Slice.ReadXml(reader);
						break;

					case "setfunc":
						base.ReadXml(reader);
						break;

					default:
						reader.Skip();
						break;
				}
			}
		}

	}
}
