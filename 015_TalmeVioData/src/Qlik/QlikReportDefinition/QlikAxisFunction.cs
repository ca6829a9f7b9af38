/*
 * Holds a Qlik hypercube definition for a report axis and stores it as JSON text inside a
 * qlikaxisfunc XML element.
 */
namespace TalmeVio.Data.Qlik.QlikReportDefinition
{
	using System;
	using System.Xml;

	using global::Qlik.Engine;

	using TalmeVio.Data.Qlik.QlikReportDefinition;
	using TalmeVio.Data.ReportDefinition;

	public class QlikAxisFunction : SetFunction
	{
		public QlikAxisFunction()
		{
		}

		public HyperCubeDef QlikCubeDef { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("qlikaxisfunc");
			writer.WriteElementString("qlikcubedef", DataAccessor.GetJson(this.QlikCubeDef, false));
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "qlikaxisfunc")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			// Loops until it reaches the closing qlikaxisfunc tag. Nested setfunc content goes to
			// the base reader, and any other element goes to ReadUnknownElement.
			reader.Read();
			bool done = false;
			while (!done)
			{
				switch (reader.LocalName)
				{
					case "qlikaxisfunc": reader.Read(); done = true; break;
					case "qlikcubedef": this.QlikCubeDef = DataAccessor.FromJson<HyperCubeDef>(reader.ReadElementContentAsString()); break;
					case "setfunc": base.ReadXml(reader); break;
					default: base.ReadUnknownElement(reader); break;
				}
			}

		}
	}
}
