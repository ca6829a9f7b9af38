/*
 * Holds the chart-wide colours and background style, the chart area, the legend and the series
 * colour list, and saves and loads them as a "charttemplate" XML element. Writing puts the
 * attributes first, then the chart area, legend and series colours as child elements. Reading sets
 * attributes by name, then sends each child element to the object that owns it until the closing
 * tag is reached. Colours are stored as HTML colour strings through ColorTranslator.
 */
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
	public class ChartTemplate : SerialisableObject
	{
		public ChartTemplate()
		{
			SeriesColors = new List<Color>();
			NonBusinessSeriesColors = new List<Color>();

			Legend = new LegendTemplate();
			ChartArea = new ChartAreaTemplate();
		}

		#region Properties

		public Color BackColor { get; set; }

		public GradientStyle BackGradientStyle { get; set; }

		public ChartHatchStyle BackHatchStyle { get; set; }

		public Color BackSecondaryColor { get; set; }

		public Color BorderColor { get; set; }

		public ChartAreaTemplate ChartArea { get; private set; }

		public Color ChartAreaSeparatorLineColor { get; set; }

		public LegendTemplate Legend { get; private set; }

		/// <summary>
		/// The list instance is created once in the constructor and filled in place on read.
		/// </summary>
		public List<Color> SeriesColors { get; private set; }

		public List<Color> NonBusinessSeriesColors { get; private set; }

		#endregion

		#region Serialisation

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("charttemplate");

			writer.WriteAttributeString("backcolor", ColorTranslator.ToHtml(BackColor));
			writer.WriteAttributeString("backsecondcolor", ColorTranslator.ToHtml(BackSecondaryColor));
			writer.WriteAttributeString("backgradstyle", ((int)BackGradientStyle).ToString());
			writer.WriteAttributeString("backhatchstyle", ((int)BackHatchStyle).ToString());
			writer.WriteAttributeString("bordercolor", ColorTranslator.ToHtml(BorderColor));
			writer.WriteAttributeString("chartareaseplinecolor", ColorTranslator.ToHtml(ChartAreaSeparatorLineColor));

			ChartArea.WriteXml(writer);
			Legend.WriteXml(writer);

            // Series colours are written as a "seriescolors" element holding one "color" child per
            // entry, each as an HTML colour string.
            SeriesColors.WriteXml( writer, "seriescolors", "color", c => ColorTranslator.ToHtml(c), false );

			writer.WriteEndElement();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "charttemplate")
				throw new System.Exception("Unexpected Node");

			var isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
				case "backcolor":
					BackColor = ColorTranslator.FromHtml(reader.Value);
					break;
				case "backsecondcolor":
					BackSecondaryColor = ColorTranslator.FromHtml(reader.Value);
					break;
				case "backgradstyle":
					BackGradientStyle = (GradientStyle)int.Parse(reader.Value);
					break;
				case "backhatchstyle":
					BackHatchStyle = (ChartHatchStyle)int.Parse(reader.Value);
					break;
				case "bordercolor":
					BorderColor = ColorTranslator.FromHtml(reader.Value);
					break;
				case "chartareaseplinecolor":
					ChartAreaSeparatorLineColor = ColorTranslator.FromHtml(reader.Value);
					break;
				}
			}

			if (isEmpty)
			{
				reader.Read();
				return;
			}

			// Steps into the element's content. The loop below runs until it meets the
			// "charttemplate" end tag.
			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
				case "charttemplate":
					reader.Read();
					return;

				case "chartarea":
					ChartArea.ReadXml(reader);
					break;
				case "legend":
					Legend.ReadXml(reader);
					break;
				case "seriescolors":
					// Uses the same element names as WriteXml, with each string converted back to
					// a Color.
					SeriesColors.ReadXml(reader, "seriescolors", "color", s => ColorTranslator.FromHtml(s));
					break;
				default:
					// Unknown child elements are skipped whole.
					reader.Skip();
					break;
				}
			}
		}

		#endregion
	}
}
