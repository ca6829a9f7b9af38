/*
 * Pairs a sparkline's Location range with the SourceData range it plots. Each range is written
 * inside its own location or sourcedata wrapper element through Workbook.WriteRangeElement.
 */
using System;
using System.Xml;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model.Charting.Sparklines
{
	public class Sparkline : SerialisableObject
	{
		public Range Location { get; set; }
		public Range SourceData { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("sparkline");

			writer.WriteStartElement("location");
			Workbook.WriteRangeElement(writer, Location, false);
			writer.WriteEndElement();

			writer.WriteStartElement("sourcedata");
			Workbook.WriteRangeElement(writer, SourceData, false);
			writer.WriteEndElement();

			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "sparkline")
			{
				throw new Exception("Unexpected Node");
			}

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			// Runs until the sparkline end tag; a ranges element the reader does not know is
			// skipped whole.
			while (true)
			{
				switch (reader.LocalName)
				{
					case "sparkline":
						reader.Read();
						return;

					case "location":
						// Read steps from the wrapper's start tag onto the inner range element,
						// and ReadUnknownElement parses it. The following Read advances once more
						// before the loop continues. A result that is not a Range becomes null
						// through as.
						reader.Read();

						Location = ReadUnknownElement(reader) as Range;

						reader.Read();

						break;

					case "sourcedata":
						reader.Read();

						SourceData = ReadUnknownElement(reader) as Range;

						reader.Read();

						break;

					default:
						reader.Skip();
						break;
				}
			}
		}
	}
}
