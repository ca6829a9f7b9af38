/*
 * Holds the background settings and the four axes of a chart area, and saves and loads them as a
 * "chartarea" XML element. Two axes are plain and two carry a series template. Loading dispatches
 * each child element to the matching axis by its element name. After reading an axis it fills in a
 * default label font when none was stored. If no second X axis was saved, that axis becomes a
 * disabled copy of the first one. The nested accessor looks up an axis by direction and type, or
 * by name.
 */
using System;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
	public class ChartAreaTemplate : SerialisableObject
	{
		public ChartAreaTemplate()
		{
			// The accessor holds this instance and reads the axis properties on each call, so it
			// needs no update when an axis changes.
			Axes = new AxisAccessor( this );
			// Each axis gets the element name it is written under. ReadXml dispatches on these
			// same names.
			AxisX = new AxisTemplate( "axisx" );
			AxisX2 = new AxisTemplate( "axisx2" );
			AxisY = new AxisWithScaleTemplate( "axisy" );
			AxisY2 = new AxisWithScaleTemplate( "axisy2" );
		}

		#region Properties

		public Color BackColor { get; set; }

		public GradientStyle BackGradientStyle { get; set; }

		public ChartHatchStyle BackHatchStyle { get; set; }

		public Color BackSecondaryColor { get; set; }

		public Range BackColorGridRange { get; set; }

		public AxisAccessor Axes { get; private set; }

		public AxisTemplate AxisX { get; private set; }

		public AxisTemplate AxisX2 { get; private set; }

		public AxisWithScaleTemplate AxisY { get; private set; }

		public AxisWithScaleTemplate AxisY2 { get; private set; }

		#endregion

		#region Serialisation

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("chartarea");

			writer.WriteAttributeString("backcolor", ColorTranslator.ToHtml(BackColor));
			writer.WriteAttributeString("backsecondcolor", ColorTranslator.ToHtml(BackSecondaryColor));
			writer.WriteAttributeString("backgradstyle", ((int)BackGradientStyle).ToString());
			writer.WriteAttributeString("backhatchstyle", ((int)BackHatchStyle).ToString());

			// The grid range is optional and is written only when set.
			if (BackColorGridRange != null)
				Workbook.WriteRangeElementWithName(writer, BackColorGridRange, "backcolorgridrange");

			AxisX.WriteXml(writer);
			AxisX2.WriteXml(writer);
			AxisY.WriteXml(writer);
			AxisY2.WriteXml(writer);

			writer.WriteEndElement();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "chartarea")
				throw new Exception("Unexpected Node");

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
				}
			}

			if (isEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();

			// Records whether the XML held a second X axis. It is checked once the end tag is
			// reached.
			var x2IsSet = false;

			while (true)
			{
				switch (reader.LocalName)
				{
				case "chartarea":
					// When no "axisx2" element was seen, the second X axis is loaded from the
					// primary one and then disabled, so it matches the X axis but is not shown.
					if (!x2IsSet)
					{
						AxisX2.ReadXmlFromOtherAxis(AxisX);
						AxisX2.Enabled = false;
					}

					reader.Read();
					return;

				case "axisx":
					AxisX.ReadXml(reader);
					// X axes get -90 and Y axes 0 as the label orientation, used only when
					// FixupAxis replaces the format.
					FixupAxis( AxisX, -90 );
					break;
				case "axisx2":
					AxisX2.ReadXml(reader);
					FixupAxis( AxisX2, -90 );
					x2IsSet = true;
					break;
				case "axisy":
					AxisY.ReadXml(reader);
					FixupAxis( AxisY, 0 );
					break;
				case "axisy2":
					AxisY2.ReadXml(reader);
					FixupAxis( AxisY2, 0 );
					break;
				case "backcolorgridrange":
					BackColorGridRange = Workbook.ReadRangeElementWithName(reader, "backcolorgridrange", ReadUnknownElement);
					break;
				default:
					// Unknown child elements are skipped whole, including their content.
					reader.Skip();
					break;
				}
			}
		}

		#endregion
        /// <summary>
        /// When the label format has a font size of -1, the whole format is replaced with Arial at
        /// size 8 and the given orientation. Any other font size leaves the format as read.
        /// </summary>
        private static void FixupAxis( AxisTemplate axis, int orient )
        {
            if (axis.LabelStyle.Format.FontSize == -1)
            {
				axis.LabelStyle.Format = new CellFormat() { FontFamily = "Arial", FontSize = 8, Orientation = orient };
            }
        }

		public class AxisAccessor
		{
			private ChartAreaTemplate ChartArea { get; set; }

			internal AxisAccessor( ChartAreaTemplate chartarea )
			{
				ChartArea = chartarea;
			}

			/// <summary>
			/// Direction X selects an X axis, and any other direction selects a Y axis. Primary
			/// type gives the first axis and any other type gives the second.
			/// </summary>
			public AxisTemplate this[AxisDirection dir, AxisType type]
			{
				get
				{
					if (dir == AxisDirection.X)
					{
						if (type == AxisType.Primary)
							return ChartArea.AxisX;

						return ChartArea.AxisX2;
					}

					if (type == AxisType.Primary)
						return ChartArea.AxisY;

					return ChartArea.AxisY2;
				}
			}

			public AxisTemplate this[AxisName axis]
			{
				get
				{
					switch (axis)
					{
					case AxisName.X:
						return ChartArea.AxisX;
					case AxisName.X2:
						return ChartArea.AxisX2;
					case AxisName.Y:
						return ChartArea.AxisY;
					case AxisName.Y2:
						return ChartArea.AxisY2;
					default:
						// Only the four named axes exist. Any other enum value throws.
						throw new ArgumentOutOfRangeException( nameof( axis ) );
					}
				}
			}
		}
	}
}
