/*
 * Stores a tick mark's line colour, style, width, size and placement style and saves them as
 * attributes of one XML element whose name the owner passes in, so one class can serve several
 * tick mark elements. The base class adds its own axis object attributes on write and is handed
 * any attribute this class does not know on read.
 */
using System;
using System.Xml;
using System.Drawing;
using System.Globalization;

namespace TalmeVio.Model.Charting
{
	public class TickMarkTemplate: AxisObjectTemplate
	{
		private string _elementName;
		/// <summary>
		/// Constructor
		/// </summary>
		internal TickMarkTemplate(string elementName)
		{
			_elementName = elementName;
			LineColor = Color.Black;
			LineStyle = Borders.BorderStyles.Solid;
			LineWidth = 1;
			Size = 5;
			Style = TickMarkStyle.Outside;
		}


		public Color LineColor { get; set; }
		public Borders.BorderStyles LineStyle { get; set; }
		public int LineWidth { get; set; }
		public float Size { get; set; }
		public TickMarkStyle Style { get; set; }


		/// <summary>
		/// Write the style
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(_elementName);
			writer.WriteAttributeString("linecolor", ColorTranslator.ToHtml(LineColor));
			writer.WriteAttributeString("linestyle", ((int)LineStyle).ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("linewidth", LineWidth.ToString(CultureInfo.InvariantCulture));
			// Invariant culture writes a size of 2.5 as "2.5" on any locale, matching
			// Convert.ToSingle on read.
			writer.WriteAttributeString("size", Size.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("style", ((int)Style).ToString(CultureInfo.InvariantCulture));
			WriteAxisObjectAttributes(writer);

			writer.WriteEndElement();
		}


		
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != _elementName)
			{
				throw new Exception("Unexpected Node");
			}
			// Taken before the attribute loop, because on an attribute node IsEmptyElement no
			// longer refers to the element.
			bool wasEmpty = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "linecolor":
						LineColor = ColorTranslator.FromHtml(reader.Value);
						break;
					case "linestyle":
						LineStyle = (Borders.BorderStyles)Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
						break;
					case "linewidth":
						LineWidth = Convert.ToInt32(reader.Value,CultureInfo.InvariantCulture);
						break;
					case "size":
						Size = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
						break;
					case "style":
						Style = (TickMarkStyle)Convert.ToInt32(reader.Value,CultureInfo.InvariantCulture);
						break;
					default:
						// Called with the reader on the unmatched attribute, so the base class can
						// pick up its own values.
						ReadAxisObjectAttributes(reader);
						break;
				}
			}
			if (wasEmpty)
			{
				reader.Read();
				return;
			}
			reader.Read();
			// A non-empty element is expected to hold no children: its end tag is stepped past,
			// and otherwise the first node found there is skipped whole.
			if (reader.LocalName == _elementName)
			{
				reader.Read();
				return;
			}
			//Unknown chart axis node
			reader.Skip(); //Skip entire node
		}
	}
}
