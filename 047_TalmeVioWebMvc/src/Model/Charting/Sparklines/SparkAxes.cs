/*
 * Serialises the two axes of a sparkline group as an axes element holding axishorizontal and
 * axisvertical children. Each ReadXml starts on its own start tag, reads its attributes, then
 * leaves the reader just past its end tag, so a parent can call child readers in a loop and go on
 * with the next sibling. Unknown children are skipped. An axis object is replaced only when its
 * element appears, so a missing element keeps the constructor's default.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model.Charting.Sparklines
{
	public class SparkAxes : SerialisableObject
	{
		public SparkAxisHorizontal Horizontal { get; private set; }
		public SparkAxisVertical Vertical { get; private set; }

		public SparkAxes()
		{
			Horizontal = new SparkAxisHorizontal();
			Vertical = new SparkAxisVertical();
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("axes");

			Horizontal.WriteXml(writer);
			Vertical.WriteXml(writer);

			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			// The reader must be on the axes start tag; any other element throws.
			if (reader.LocalName != "axes")
			{
				throw new Exception("Unexpected Node");
			}

			// An empty axes element has no end tag, so one Read moves past it and both default
			// axes stay.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			// Runs until the axes end tag, where LocalName is axes again. Every branch advances
			// the reader, which is what lets the loop reach that tag.
			while (true)
			{
				switch (reader.LocalName)
				{
					case "axes":
						reader.Read();

						return;

					case "axishorizontal":
						// A fresh axis object replaces the current one so no values from earlier
						// reads remain; its ReadXml consumes the whole child element.
						Horizontal = new SparkAxisHorizontal();

						Horizontal.ReadXml(reader);

						break;

					case "axisvertical":
						Vertical = new SparkAxisVertical();

						Vertical.ReadXml(reader);

						break;

					default:
						// Skip moves past an unrecognised element with its contents; whitespace
						// nodes have an empty LocalName and also land here.
						reader.Skip();

						break;
				}
			}
		}
	}

	public class SparkAxisHorizontal : SerialisableObject
	{
		public bool RightToLeft { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("axishorizontal");
			writer.WriteAttributeString("righttoleft", BoolToString(RightToLeft));
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "axishorizontal")
			{
				throw new Exception("Unexpected Node");
			}

			// IsEmptyElement is saved before MoveToNextAttribute moves onto attribute nodes, where
			// the property reads false.
			bool isEmpty = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute())
			{
				// Attributes other than righttoleft are ignored, and a missing righttoleft leaves
				// RightToLeft unchanged.
				switch (reader.Name)
				{
					case "righttoleft":
						RightToLeft = IsTrue(reader.Value);
						break;
				}
			}

			if (isEmpty)
			{
				reader.Read();
				return;
			}

			// Any child content is skipped until the axishorizontal end tag, and then the reader
			// steps past that tag.
			reader.Read();

			while (true)
			{
				if (reader.LocalName == "axishorizontal")
				{
					reader.Read();

					break;
				}
				reader.Skip();
			}
		}
	}
	public class SparkAxisVertical : SerialisableObject
	{
		public int MinType { get; set; }
		public double MinValue { get; set; }
		public int MaxType { get; set; }
		public double MaxValue { get; set; }

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("axisvertical");
			// The type codes use the current culture's ToString, while the values use invariant
			// culture so the decimal separator is always a period.
			writer.WriteAttributeString("mintype", MinType.ToString());
			writer.WriteAttributeString("minvalue", MinValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
			writer.WriteAttributeString("maxtype", MaxType.ToString());
			writer.WriteAttributeString("maxvalue", MaxValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "axisvertical")
			{
				throw new Exception("Unexpected Node");
			}

			bool isEmpty = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "mintype":
						// Convert.ToInt32 throws FormatException on non-numeric text; the doubles
						// are parsed with invariant culture to match WriteXml.
						MinType = Convert.ToInt32(reader.Value);
						break;

					case "minvalue":
						MinValue = Convert.ToDouble(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
						break;

					case "maxtype":
						MaxType = Convert.ToInt32(reader.Value);
						break;

					case "maxvalue":
						MaxValue = Convert.ToDouble(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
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
				if (reader.LocalName == "axisvertical")
				{
					reader.Read();

					break;
				}
				reader.Skip();
			}
		}
	}
}
