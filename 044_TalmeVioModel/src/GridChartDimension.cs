/*
 * A single chart dimension, named by UniqueName and described either by a Level or by an explicit
 * list of members. It is saved as a "Dimension" element. ReadXml clears Members first, then fills
 * them from a "members" child through the list's ReadXml helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class GridChartDimension : SerialisableObject
	{
		public GridChartDimension()
		{
			this.Members = new System.Collections.Generic.List<string>();
		}

		public string UniqueName { get; set; }

		public int Level { get; set; }

		public List<string> Members { get; private set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("Dimension");
			writer.WriteAttributeString("Name", UniqueName);

			// Level and Members are exclusive on write. When members exist, Level is not saved, so
			// after a read it keeps whatever value it already held.
			if (Members.Count == 0)
			{
				writer.WriteAttributeString("Level", this.Level.ToString());
			}
			else
			{
				this.Members.WriteXml(writer, "members", "member");
			}
			writer.WriteEndElement();
		}


		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "Dimension")
				throw new System.Exception("Unexpected Node");

			// The list is cleared so that reading into a reused instance does not append to the
			// members it had before.
			this.Members.Clear();

			var empty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "Name":
						UniqueName = reader.Value;
						break;

					case "Level":
						this.Level = System.Convert.ToInt32(reader.Value);
						break;
				}
			}

			if (empty)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					case "Dimension":
						reader.Read();
						return;

					case "members":
						Members.ReadXml(reader, "members", "member");
						continue;
				}

				reader.Skip();
			}
		}
	}
}
