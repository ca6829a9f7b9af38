/*
 * Holds one typed colour entry of a sparkline group's points and round-trips it as a point element
 * with type and color attributes. ReadXml must start on the point element and leaves the reader
 * after it. Type can be set only by reading.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model.Charting.Sparklines
{
	public class SparkColor : SerialisableObject
	{
		public string Type { get; private set; }
		public int Color { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("point");
			writer.WriteAttributeString("type", Type);
			// Color is written as a decimal int and read back with Convert.ToInt32, which throws
			// on non-numeric text.
			writer.WriteAttributeString("color", Color.ToString());
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "point")
			{
				throw new Exception("Unexpected Node");
			}

			bool isEmpty = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "type":
						Type = reader.Value;
						break;

					case "color":
						Color = Convert.ToInt32(reader.Value);
						break;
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
				if (reader.LocalName == "point")
				{
					reader.Read();

					break;
				}
				reader.Skip();
			}
		}
	}
}
