/*
 * Reads and writes an Exists set function as an "exists" element. Writing emits an optional
 * measuregroup child, then the slice dimensions, then the base set-function content. Reading
 * dispatches on each child's local name until it reaches the closing exists tag.
 */
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
	public class Exists : SetSliceFunction
	{
		public string MeasureGroup
		{
			get; set;
		}

		public override string ToString()
		{
			return "Exists";
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("exists");
			// A null or empty measure group writes no element, so reading the output back leaves
			// MeasureGroup unchanged.
			if (!string.IsNullOrEmpty(this.MeasureGroup))
			{
				writer.WriteElementString("measuregroup", MeasureGroup); 
			}
			Slice.WriteXml(writer);
			base.WriteXml(writer);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "exists"){ throw new System.Exception("Unexpected Node");}

			if (reader.IsEmptyElement) { reader.Read(); return; }
			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "exists":
						reader.Read();
						return;

					case "measuregroup":
						MeasureGroup = reader.ReadElementContentAsString();
						break;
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
