/*
 * Holds the legend's visibility, size, position, layout flags and optional cell format, and saves
 * and loads them as a "legend" XML element. Numbers and the position enum are stored as integer
 * attributes. The format, when set, is written as a child element and rebuilt on read.
 */
using System;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
	public class LegendTemplate : SerialisableObject
	{
		public bool Enabled { get; set; }

		public int Width { get; set; }

		public int Height { get; set; }

		public Positions Position { get; set; }

		/// <summary>
		/// May be null. It is written only when set, and on read it is replaced only when a
		/// "format" child is present.
		/// </summary>
		public CellFormat Format { get; set; }

		public bool AutoLayout { get; set; }

		public bool Integrated { get; set; }

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("legend");

			writer.WriteAttributeString("enabled", BoolToString(Enabled));
			writer.WriteAttributeString("width", Width.ToString());
			writer.WriteAttributeString("height", Height.ToString());
			writer.WriteAttributeString("position", ((int)Position).ToString());
			writer.WriteAttributeString("autolayout", BoolToString(AutoLayout));
			writer.WriteAttributeString("integrated", BoolToString(Integrated));

			if (Format != null)
				Format.WriteXml(writer);

			writer.WriteEndElement();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "legend")
				throw new Exception("Unexpected Node");

			var isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
				case "enabled":
					Enabled = IsTrue(reader.Value);
					break;
				case "width":
					Width = Convert.ToInt32(reader.Value);
					break;
				case "height":
					Height = Convert.ToInt32(reader.Value);
					break;
				case "position":
					// The position is stored as its integer enum value.
					Position = (Positions)Convert.ToInt32(reader.Value);
					break;
				case "autolayout":
					AutoLayout = IsTrue(reader.Value);
					break;
				case "integrated":
					Integrated = IsTrue(reader.Value);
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
				switch (reader.LocalName)
				{
				case "format":
					// A new CellFormat is created so the loaded format starts from defaults, not
					// from the earlier one.
					Format = new CellFormat();
					Format.ReadXml(reader);
					break;

				// The legend's own end tag ends the loop, and Read consumes it.
				case "legend":
					reader.Read();
					return;

				default:
					reader.Skip();
					break;
				}
			}
		}
	}
}
