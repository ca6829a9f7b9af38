/*
 * Describes optional overrides for a series' appearance and serialises them as one
 * customseriestemplate XML element. A nullable property left null means the template does not
 * touch that setting. Set scalar values are written as attributes and the three text values as
 * child elements, while unset values are omitted. Reading walks the attributes first, then the
 * child elements up to the matching end tag, and assigns only what it finds. Values absent from
 * the XML therefore keep whatever the instance already held.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// Class to generate a series template and apply it to all series as it is created (rather than applying once its been created and set as a defuault)
    /// </summary>
    public class CustomSeriesTemplate : SerialisableObject
    {
        /// <summary>
        /// This value is stored and serialised like any other MarkerBorderWidth; no code here
        /// treats -1 specially.
        /// </summary>
        public const int MarkerBorderWidthUseLineWidth = -1;

        /// <summary>
        /// The alpha is zero, so the colour is fully transparent. It differs from BackgroundColor
        /// in a single channel, so the two compare unequal. The setters are private, so only this
        /// class can reassign either value.
        /// </summary>
        public static Color SeriesColor { get; private set; } = System.Drawing.Color.FromArgb(0, 1, 0, 0);

        public static Color BackgroundColor { get; private set; } = System.Drawing.Color.FromArgb(0, 0, 1, 0);

        #region Series

        /// <summary>
        /// Null means the template leaves this setting alone. WriteXml then omits the attribute,
        /// and ReadXml sets a value only when the attribute appears. The other nullable properties
        /// follow the same rule.
        /// </summary>
        public SeriesChartType? ChartType { get; set; }

        public SeriesChartTypeEx? ChartTypeEx { get; set; }

        public Color? Color { get; set; }

        public Color? BorderColor { get; set; }

        public Color? MarkerColor { get; set; }

        public Color? MarkerBorderColor { get; set; }

        public Color? FillColor { get; set; }

        public Borders.BorderStyles? BorderStyle { get; set; }

        public int? BorderWidth { get; set; }

        public int? LineBorderWidth { get; set; }

        /// <summary>
        /// Sets the border width on marker only series, but does not override bar charts.
        /// </summary>
        public int? MarkerBorderWidth { get; set; }

        /// <summary>
        /// Makes the marker visible only if it was already hidden before
        /// </summary>
        public bool MarkerVisiblityOverrideOnlyWhenHidden { get; set; }

        public MarkerStyle? MarkerStyle { get; set; }

        public int? MarkerSize { get; set; }

        public FillPatterns? FillPattern { get; set; }

        public bool? MarkerBehindSeries { get; set; }

        public double? LightnessAdjustment { get; set; }

        public string ToolTipHtml { get; set; }

        public string ToolTipText { get; set; }

        public bool? LabelEnabled { get; set; }
        public string LabelText { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Indicate whether the template is empty or does not have any properties set (similar to using the default)
        /// </summary>
        public bool IsEmpty
        {
            // True only when every nullable property is null and every text property is null or
            // empty. MarkerVisiblityOverrideOnlyWhenHidden is not tested. A template whose only
            // setting is that flag set to true therefore still reports empty.
            get
            {
                return
                    ChartType == null
                    && ChartTypeEx == null
                    && Color == null
                    && BorderColor == null
                    && MarkerColor == null
                    && MarkerBorderColor == null
                    && FillColor == null
                    && BorderStyle == null
                    && BorderWidth == null
                    && LineBorderWidth == null
                    && MarkerBorderWidth == null
                    && MarkerStyle == null
                    && MarkerSize == null
                    && FillPattern == null
                    && MarkerBehindSeries == null
                    && LightnessAdjustment == null
                    && ToolTipText.IsNullOrEmpty()
                    && ToolTipHtml.IsNullOrEmpty()
                    && LabelEnabled == null
                    && LabelText.IsNullOrEmpty();
            }
        }

        #endregion

        #region ISerialisableObject

        /// <summary>
        /// Writes one customseriestemplate element. A template with nothing set produces that
        /// element with no attributes and no children.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("customseriestemplate");

            if (ChartType != null)
            {
                writer.WriteAttributeString("charttype", ((int)ChartType).ToString(CultureInfo.InvariantCulture));
            }
            if (ChartTypeEx != null)
            {
                writer.WriteAttributeString("charttypeex", ((int)ChartTypeEx).ToString(CultureInfo.InvariantCulture));
            }
            if (Color != null)
            {
                writer.WriteAttributeString("color", Color.Value.ToHtml());
            }
            if (BorderColor != null)
            {
                writer.WriteAttributeString("bordercolor", BorderColor.Value.ToHtml());
            }
            if (MarkerColor != null)
            {
                writer.WriteAttributeString("markercolor", MarkerColor.Value.ToHtml());
            }
            if (MarkerBorderColor != null)
            {
                writer.WriteAttributeString("markerbordercolor", MarkerBorderColor.Value.ToHtml());
            }
            if (FillColor != null)
            {
                writer.WriteAttributeString("fillcolor", FillColor.Value.ToHtml());
            }
            if (BorderStyle != null)
            {
                writer.WriteAttributeString("borderstyle", ((int)BorderStyle).ToString(CultureInfo.InvariantCulture));
            }
            if (BorderWidth != null)
            {
                writer.WriteAttributeString("borderwidth", BorderWidth.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (LineBorderWidth != null)
            {
                writer.WriteAttributeString("lineborderwidth", LineBorderWidth.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (MarkerBorderWidth != null)
            {
                writer.WriteAttributeString("markerborderwidth", MarkerBorderWidth.Value.ToString(CultureInfo.InvariantCulture));
            }

            // This flag is not nullable, so it is written only when true. A missing attribute
            // stands for false, which is also what a fresh instance holds.
            if (MarkerVisiblityOverrideOnlyWhenHidden)
            {
                writer.WriteAttributeString("markervisonlywhenhidden", BoolToString(MarkerVisiblityOverrideOnlyWhenHidden));
            }

            if (MarkerStyle != null)
            {
                writer.WriteAttributeString("markerstyle", ((int)MarkerStyle).ToString(CultureInfo.InvariantCulture));
            }
            if (MarkerSize != null)
            {
                writer.WriteAttributeString("markersize", MarkerSize.Value.ToString());
            }
            if (FillPattern != null)
            {
                writer.WriteAttributeString("fillpattern", ((int)FillPattern).ToString(CultureInfo.InvariantCulture));
            }
            if (MarkerBehindSeries != null)
            {
                writer.WriteAttributeString("markerbehindseries", BoolToString(MarkerBehindSeries.Value));
            }
            if (LightnessAdjustment != null)
            {
                writer.WriteAttributeString("lightnessadjustment", LightnessAdjustment.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (LabelEnabled != null)
            {
                writer.WriteAttributeString("labelenabled", BoolToString(LabelEnabled.Value));
            }

            // Text goes into child elements, and these come after all attributes because XmlWriter
            // rejects attributes once element content has started. An empty string counts as unset
            // and is not written.
            if (!ToolTipText.IsNullOrEmpty())
            {
                writer.WriteElementString("tooltiptext", ToolTipText);
            }
            if (!ToolTipHtml.IsNullOrEmpty())
            {
                writer.WriteElementString("tooltiphtml", ToolTipHtml);
            }
            if (!LabelText.IsNullOrEmpty())
            {
                writer.WriteElementString("labeltext", LabelText);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the customseriestemplate start element and throws otherwise. On
        /// return the reader sits past the element's end, ready for the next sibling. Example:
        /// &lt;customseriestemplate
        /// markersize="5"&gt;&lt;tooltiptext&gt;Hi&lt;/tooltiptext&gt;&lt;/customseriestemplate&gt;
        /// sets MarkerSize to 5, then ToolTipText to "Hi", then consumes the end tag.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "customseriestemplate")
            {
                throw new Exception("Unexpected Node");
            }
            // Captured before moving onto the attributes, because IsEmptyElement reports false
            // while the reader sits on an attribute.
            bool isEmpty = reader.IsEmptyElement;
            // Read the attributes
            while (reader.MoveToNextAttribute())
            {
                // Attribute names with no case here are ignored. int.Parse and double.Parse throw
                // FormatException on malformed text, and the enum casts accept integers that name
                // no defined member.
                switch (reader.Name)
                {
                    case "charttype":
                        ChartType = (SeriesChartType)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "charttypeex":
                        ChartTypeEx = (SeriesChartTypeEx)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "color":
                        Color = reader.Value.FromHtml();
                        break;
                    case "bordercolor":
                        BorderColor = reader.Value.FromHtml();
                        break;
                    case "markercolor":
                        MarkerColor = reader.Value.FromHtml();
                        break;
                    case "markerbordercolor":
                        MarkerBorderColor = reader.Value.FromHtml();
                        break;
                    case "fillcolor":
                        FillColor = reader.Value.FromHtml();
                        break;
                    case "borderstyle":
                        BorderStyle = (Borders.BorderStyles)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "borderwidth":
                        BorderWidth = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "lineborderwidth":
                        LineBorderWidth = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "markerborderwidth":
                        MarkerBorderWidth = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "markervisonlywhenhidden":
                        MarkerVisiblityOverrideOnlyWhenHidden = IsTrue(reader.Value);
                        break;
                    case "markerstyle":
                        MarkerStyle = (MarkerStyle)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "markersize":
                        MarkerSize = int.Parse(reader.Value);
                        break;
                    case "fillpattern":
                        FillPattern = (FillPatterns)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "markerbehindseries":
                        MarkerBehindSeries = IsTrue(reader.Value);
                        break;
                    case "lightnessadjustment":
                        LightnessAdjustment = double.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "labelenabled":
                        LabelEnabled = IsTrue(reader.Value);
                        break;
                }
            }

            // For a self-closing element, Read moves from the attribute straight past the element,
            // and there are no children to scan.
            if (isEmpty)
            {
                reader.Read();
                return;
            }

            // Steps off the attributes onto the first child node.
            reader.Read();
            // Runs until the element's end tag. ReadElementContentAsString and Skip each consume
            // the node they handle, so every pass advances the reader.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "customseriestemplate":
                        // Consumes the end tag so the caller continues at the next sibling.
                        reader.Read();
                        return;

                    case "tooltiptext":
                        ToolTipText = reader.ReadElementContentAsString();
                        break;

                    case "tooltiphtml":
                        ToolTipHtml = reader.ReadElementContentAsString();
                        break;

                    case "labeltext":
                        LabelText = reader.ReadElementContentAsString();
                        break;

                    default:
                        // Unknown elements, whitespace and any other nodes are stepped over.
                        reader.Skip();
                        break;
                }
            }
        }

        #endregion
    }
}
