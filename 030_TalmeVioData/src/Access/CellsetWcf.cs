/*
 * Wraps the cellset XML in a wrapper element; on reading, advances two nodes before parsing the
 * cellset inside.
 */
namespace TalmeVio.Data.Access
{
	using System.Xml;

	public class CellsetWcf : Cellset
	{
		public override void ReadXml(XmlReader reader)
		{
			reader.Read();
			reader.Read();

			base.ReadXml(reader);
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("wrapper");
			base.WriteXml(writer);
			writer.WriteEndElement();
		}
	}
}
