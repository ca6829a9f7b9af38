/*
 * Holds the look of one chart series (type, colours, borders, markers, tooltip, data labels and
 * back fill) and saves it as a series XML element. Every scalar setting goes out as an attribute
 * of that element, while the label format and the custom attribute map go out as child elements
 * through their own WriteXml and ReadXml. Reading starts from the constructor defaults and
 * overwrites only what the XML holds. CalculateBackStyles turns the stored back style and series
 * type into the gradient and hatch to apply.
 */
using System;
using System.Drawing;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Model.Charting
{
	/// <summary>
	/// Contains information about a chart series, and handles serialisation
	/// </summary>
	public class SeriesTemplate : SerialisableObject
	{
		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		public SeriesTemplate()
		{
			// These defaults are also the values that any attribute missing from the XML keeps,
			// since ReadXml only overwrites what it finds; ColourByCategory, LabelHideZero,
			// LabelHideNull, MinAtZero, BackSecondaryColor, BackGradientStyle, BackHatchStyle and
			// BackStyle are not set here and start at their type defaults.
			Type				=	SeriesChartType.Column;
			Color				=	Color.Black;
			BorderColor			=	Color.Black;
			BorderStyle			=	Borders.BorderStyles.None;
			BorderWidth			=	1;
			DefaultLineBorderWidth = 3;
			MarkerStyle			= MarkerStyle.None;
            MarkerStyleEx = MarkerStyleEx.None;
			MarkerSize			=	5;
			MarkerMinSize		=	4;
			MarkerColor			=	Color.Black;
			ToolTipText			=	null;
			ToolTipVisible		=	true;
			ToolTipHtml         =   null;
			TooltipBackcolour	=  Color.White;
			LabelText			=	null;
			LabelVisible		=	false;
			// The label format and custom attributes are created here because WriteXml and ReadXml
			// call into these objects without creating them.
			LabelFormat			=	new CellFormat { FontFamily = "Arial", FontSize=8, ForeColor = Color.Black};
			StackedTotalLabelVisible = false;
			LabelDisplayOverlap =	true;
			LabelDisplaySelector	= LabelDisplaySelectors.All;
			FillBehindSeries	=	false;
			SizingMode			= CircleSizingModes.Diameter;
			CustomAttributes	= new AttributeCollection();
		}

		#endregion

		#region Properties

		public SeriesChartType Type { get; set; }
		public Color Color { get; set; }
		public Color BorderColor { get; set; }
		public Borders.BorderStyles BorderStyle { get; set; }
		public int BorderWidth { get; set; }
		public int DefaultLineBorderWidth { get; set; }

        public MarkerStyle MarkerStyle { get; set; }
        public MarkerStyleEx MarkerStyleEx { get; set; }

		public int MarkerSize { get; set; }
		public int MarkerMinSize { get; set; }
		public Color MarkerColor { get; set; }
		
		public bool ColourByCategory { get; set; }
		/// <summary>
		/// True whenever ColourByCategory is set, and also for any type that Chart.IsSeriesPie
		/// accepts even with ColourByCategory false; it is computed on each read and never stored
		/// or saved.
		/// </summary>
		public bool UseColourByCategory { get { return (ColourByCategory || TalmeVio.Model.Charting.Chart.IsSeriesPie(Type));  } }
		public string ToolTipText { get; set; }
		public string ToolTipHtml { get; set; }
		public Color TooltipBackcolour { get; set; }
		public bool ToolTipVisible { get; set; }

		public string LabelText { get; set; }
		public bool LabelVisible { get; set; }
		public bool LabelHideZero { get; set; }
		public bool LabelHideNull { get; set; }
		public CellFormat LabelFormat { get; set; }
		public bool StackedTotalLabelVisible { get; set; }
		public bool LabelDisplayOverlap { get; set; }
		public LabelDisplaySelectors LabelDisplaySelector { get; set; }

		public bool FillBehindSeries { get; set; }
		public Color BackSecondaryColor { get; set; }
		//These really should be in chart area but they need to be respected by series (cylinder)
		public GradientStyle BackGradientStyle { get; set; }
		public ChartHatchStyle BackHatchStyle { get; set; }

		public BackStyle BackStyle { get; set; }
		public CircleSizingModes SizingMode { get; set; }
		public bool MinAtZero { get; set; } //Override calculated minimum - usually to zero

		#endregion

		/// <summary>
		/// Written as an attrs child only when it holds entries, and cleared before it reads such a
		/// child.
		/// </summary>
		public AttributeCollection CustomAttributes { get; set; }

		/// <summary>
		/// With BackStyle None, the stored gradient and hatch are returned unchanged. With
		/// Cylinder, the stored ones are ignored: the hatch is None and the gradient follows the
		/// series type, so a Bar series gets HorizontalCenter, a ScatterLine series gets
		/// VerticalCenter, and any type outside the six listed gets None. Any other BackStyle
		/// throws NotImplementedException, so a new back style needs a case here.
		/// </summary>
		public void CalculateBackStyles(out GradientStyle gs, out ChartHatchStyle hs)
		{
			switch (BackStyle)
			{
				case BackStyle.None:
					gs = BackGradientStyle;
					hs = BackHatchStyle;
					break;
				case BackStyle.Cylinder:

					switch (Type)
					{
						case SeriesChartType.Column:
						case SeriesChartType.Bar:
						case SeriesChartType.StackedColumn:
							gs = GradientStyle.HorizontalCenter;
							break;
						case SeriesChartType.Line:
						case SeriesChartType.Area:
						case SeriesChartType.ScatterLine:
							gs = GradientStyle.VerticalCenter;
							break;
						default:
							gs = GradientStyle.None;
							break;
					}

					hs = ChartHatchStyle.None;

					break;
				default:
					throw new NotImplementedException();
			}

		}

		#region Serialisation

		public override void WriteXml(XmlWriter writer)
		{
			// All attributes must be written before LabelFormat and CustomAttributes, because
			// XmlWriter cannot add attributes to series once a child element has started.
			writer.WriteStartElement("series");

			// Enums are saved as their integer values, so the member order of these enums is part
			// of the file format.
			writer.WriteAttributeString("type", ((int)Type).ToString());
			// ColorTranslator.ToHtml gives a name for known colours and a #RRGGBB string
			// otherwise, and FromHtml reads both forms back.
			writer.WriteAttributeString("color", ColorTranslator.ToHtml(Color));
			writer.WriteAttributeString("bordercolor", ColorTranslator.ToHtml(BorderColor));
			writer.WriteAttributeString("borderstyle", ((int)BorderStyle).ToString());
			writer.WriteAttributeString("borderwidth", BorderWidth.ToString());
			writer.WriteAttributeString("defaultlineborderwidth", DefaultLineBorderWidth.ToString());
			writer.WriteAttributeString("markerstyle", ((int)MarkerStyle).ToString());
			writer.WriteAttributeString("markerstyleex", ((int)MarkerStyleEx).ToString());
			writer.WriteAttributeString("markersize", MarkerSize.ToString());
			writer.WriteAttributeString("markerminsize", MarkerMinSize.ToString());
			writer.WriteAttributeString("markercolor", ColorTranslator.ToHtml(MarkerColor));
			writer.WriteAttributeString("colourbycat", BoolToString(ColourByCategory));
			// A null text, as ToolTipText, ToolTipHtml and LabelText are by default, is written as
			// an empty attribute and reads back as an empty string.
			writer.WriteAttributeString("tooltip", ToolTipText);
			writer.WriteAttributeString("tooltiphtml", ToolTipHtml);
			writer.WriteAttributeString("tooltipbackcolour", ColorTranslator.ToHtml(TooltipBackcolour));
			writer.WriteAttributeString("tooltipvis", BoolToString(ToolTipVisible));
			writer.WriteAttributeString("label", LabelText);
			writer.WriteAttributeString("labelvis", BoolToString(LabelVisible));
			writer.WriteAttributeString("labelhidezero", BoolToString(LabelHideZero));
			writer.WriteAttributeString("labelhidenull", BoolToString(LabelHideNull));
			writer.WriteAttributeString("stacktotallabelvis", BoolToString(StackedTotalLabelVisible));
			writer.WriteAttributeString("labeldisplayoverlap", BoolToString(LabelDisplayOverlap));
			writer.WriteAttributeString("labeldisplayselector", ((int)LabelDisplaySelector).ToString());
			writer.WriteAttributeString("fillbehindseries", BoolToString(FillBehindSeries));
			writer.WriteAttributeString("backsecondcolor", ColorTranslator.ToHtml(BackSecondaryColor));
			writer.WriteAttributeString("backgradstyle", ((int)BackGradientStyle).ToString());
			writer.WriteAttributeString("backhatchstyle", ((int)BackHatchStyle).ToString());
			writer.WriteAttributeString("backstyle", ((int)BackStyle).ToString());
			writer.WriteAttributeString("sizingmode", ((int)SizingMode).ToString());
			writer.WriteAttributeString("minatzero", BoolToString(MinAtZero));
			// The child elements follow the attributes; on reading, a format child goes to
			// LabelFormat and an attrs child goes to CustomAttributes.
			LabelFormat.WriteXml(writer);
			CustomAttributes.WriteXml(writer);

			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "series")
			{
				throw new Exception("Unexpected Node");
			}

			// This must be taken before moving to the attributes, because once the reader sits on
			// an attribute, IsEmptyElement no longer describes the series element.
			bool wasEmpty = reader.IsEmptyElement;

			// Attributes may come in any order, and unknown names fall to the empty default and
			// are ignored. Each value is converted as it is met, so a bad number throws partway
			// through with the earlier properties already set.
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "type":
						Type = (SeriesChartType)Convert.ToInt32(reader.Value);
						break;
					case "color":
						Color = ColorTranslator.FromHtml(reader.Value);
						break;
					case "bordercolor":
						BorderColor = ColorTranslator.FromHtml(reader.Value);
						break;
					case "borderstyle":
						BorderStyle = (Borders.BorderStyles)Convert.ToInt32(reader.Value);
						break;
					case "borderwidth":
						BorderWidth = Convert.ToInt32(reader.Value);
						break;
					case "defaultlineborderwidth":
						DefaultLineBorderWidth = Convert.ToInt32(reader.Value);
						break;
					case "markerstyle":
						MarkerStyle = (MarkerStyle)Convert.ToInt32(reader.Value);
						break;
					case "markerstyleex":
                        MarkerStyleEx = (MarkerStyleEx)Convert.ToInt32(reader.Value);
						break;
					case "markersize":
						MarkerSize = Convert.ToInt32(reader.Value);
						break;
					case "markerminsize":
						MarkerMinSize = Convert.ToInt32(reader.Value);
						break;
					case "markercolor":
						MarkerColor = ColorTranslator.FromHtml(reader.Value);
						break;
					case "tooltipbackcolour":
						TooltipBackcolour = ColorTranslator.FromHtml(reader.Value);
						break;
					case "colourbycat":
						ColourByCategory = IsTrue(reader.Value);
						break;
					case "tooltip":
						ToolTipText	= reader.Value;
						break;
					case "tooltiphtml":
						ToolTipHtml = reader.Value;
						break;
					case "tooltipvis":
						ToolTipVisible = IsTrue(reader.Value);
						break;
					case "label":
						LabelText = reader.Value;
						break;
					case "labelvis":
						LabelVisible = IsTrue(reader.Value);
						break;
					case "labelhidezero":
						LabelHideZero = IsTrue(reader.Value);
						break;
					case "labelhidenull":
						LabelHideNull = IsTrue(reader.Value);
						break;

					case "stacktotallabelvis":
						StackedTotalLabelVisible = IsTrue(reader.Value);
						break;

					case "labeldisplayoverlap":
						LabelDisplayOverlap = IsTrue(reader.Value);
						break;

					case "labeldisplayselector":
						LabelDisplaySelector = (LabelDisplaySelectors) int.Parse(reader.Value);
						break;

					case "fillbehindseries":
						FillBehindSeries = IsTrue(reader.Value);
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
					case "backstyle":
						BackStyle = (BackStyle)int.Parse(reader.Value);
						break;
					case "sizingmode":
						SizingMode = (CircleSizingModes)int.Parse(reader.Value);
						break;
					case "minatzero":
						MinAtZero = IsTrue(reader.Value);
						break;

					default:
						break;
				}
			}

			// From an attribute node, Read moves on to the node after the series start tag, so in
			// the empty case this steps past the whole element.
			if (wasEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();

			// Loops over the children until the series end tag, which it steps past; unknown
			// children are skipped whole, so files with extra elements still load.
			do
			{
				switch (reader.LocalName)
				{
					case "series":
						reader.Read();
						return;
					case "format":
						LabelFormat.ReadXml(reader);
						break;
					case "attrs":
						CustomAttributes.ReadXml(reader);
						break;
					default:
						//Unknown charting node
						reader.Skip(); //Skip entire node
						break;
				}
			}
			while (true);
		}

		#endregion
	}
}
