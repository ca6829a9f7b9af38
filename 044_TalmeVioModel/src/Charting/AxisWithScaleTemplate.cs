/*
 * Adds a series template to an axis. It is written as an extra child element inside the axis
 * element and read back when a "series" element appears there.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
	public class AxisWithScaleTemplate : AxisTemplate
	{
		public AxisWithScaleTemplate(string elementName) : base(elementName)
		{
			SeriesTemplate = new SeriesTemplate();
		}

		public SeriesTemplate SeriesTemplate { get; private set; }

		#region Serialisation

		protected override void WriteElements(System.Xml.XmlWriter writer)
		{
			SeriesTemplate.WriteXml(writer);

		}

		/// <summary>
		/// Takes only "series" elements and leaves all others to the base axis reader.
		/// </summary>
		protected override bool ReadElement(System.Xml.XmlReader reader)
		{
			if (reader.LocalName == "series")
			{
				SeriesTemplate.ReadXml(reader);
				return true;
			}
			return false;
		}

		#endregion
	}
}
