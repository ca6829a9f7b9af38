/*
 * Holds the line colour, style and width of a grid line and saves and loads them as attributes of
 * one XML element. The element name is given at creation, so a single class serves both major and
 * minor grids. The element carries no child content.
 */
using System;
using System.Drawing;
using System.Globalization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
	public class GridLineTemplate : AxisObjectTemplate
	{
		/// <summary>
		/// Gives the tag written and the only tag ReadXml accepts.
		/// </summary>
		readonly string _elementName;

		internal GridLineTemplate(string elementName)
		{
			_elementName = elementName;

			LineColor = Color.Black;
			LineStyle = Borders.BorderStyles.Solid;
			LineWidth = 1;
		}

		#region Properties
		public Color LineColor { get; set; }
		
		public Borders.BorderStyles LineStyle { get; set; }
		
		public int LineWidth { get; set; }
		#endregion

		#region Serialisation
		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement(_elementName);

			writer.WriteAttributeString("linecolor", ColorTranslator.ToHtml(LineColor));
			writer.WriteAttributeString("linestyle", ((int)LineStyle).ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("linewidth", LineWidth.ToString(CultureInfo.InvariantCulture));

			WriteAxisObjectAttributes(writer);

			writer.WriteEndElement();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != _elementName)
				throw new Exception("Unexpected Node");

			var isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
				case "linecolor":
					LineColor = ColorTranslator.FromHtml(reader.Value);
					break;
				case "linestyle":
					// The line style is stored as its integer enum value, using invariant culture
					// to match WriteXml.
					LineStyle = (Borders.BorderStyles)Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
					break;
				case "linewidth":
					LineWidth = Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
					break;
				default:
					// Attributes not handled here go to the base class reader.
					ReadAxisObjectAttributes(reader);
					break;
				}
			}

			if (isEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();

			// No body content is expected. If the end tag follows right away it is consumed;
			// otherwise the node at the reader is skipped.
			if (reader.LocalName == _elementName)
				reader.Read();
			else
				reader.Skip();
		}
		#endregion
	}
}
