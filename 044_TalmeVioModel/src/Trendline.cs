using System;
using System.Drawing;
using System.Linq;
using System.Xml;
using TalmeVio.Model.Charting;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// A trendline drawn over the series of a small multiple chart: the fit (Type, with
    /// EquationOrder as the polynomial order or moving-average period), the series it follows
    /// (all when Series is empty) and how it is drawn.
    /// </summary>
    public class Trendline : SerialisableObject, IGuidObject
    {
        public enum TrendlineTypes
        {
            Linear,
            Polynomial,
            Exponential,
            Logarithmic,
            Power,
            MovingAverage
        }

        public Trendline()
        {
            Guid = Guid.NewGuid();
            Series = new StringVariable(string.Empty);
            Type = TrendlineTypes.Linear;
            EquationOrder = 1;
            Color = Color.Black;
            BorderDashStyle = Borders.BorderStyles.Solid;
            BorderWidth = 1;
            SeriesType = SeriesChartType.Line;
        }

        public Guid Guid { get; private set; }

        public string Caption { get; set; }

        /// <summary>	The name of the series followed; empty for every series. </summary>
        public IVariable<string> Series { get; set; }

        public TrendlineTypes Type { get; set; }

        public int EquationOrder { get; set; }

        public Color Color { get; set; }

        public Borders.BorderStyles BorderDashStyle { get; set; }

        public int BorderWidth { get; set; }

        /// <summary>	Drawn over the data series rather than under them. </summary>
        public bool OnTop { get; set; }

        /// <summary>	How the trendline's own series is charted. </summary>
        public SeriesChartType SeriesType { get; set; }

        /// <summary>	Set while building the chart: whether a series to follow was found. </summary>
        public bool FoundSeries { get; set; }

        /// <summary>	Set while building the chart: the Y axis of the series followed. </summary>
        public AxisType FoundYAxisType { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("trendline");
            writer.WriteAttributeString("guid", Guid.ToString());
            writer.WriteAttributeString("caption", Caption);
            writer.WriteAttributeString("type", Type.ToString());
            writer.WriteAttributeString("order", EquationOrder.ToString());
            writer.WriteAttributeString("color", Color.ToArgb().ToString());
            writer.WriteAttributeString("dash", BorderDashStyle.ToString());
            writer.WriteAttributeString("width", BorderWidth.ToString());
            writer.WriteAttributeString("ontop", BoolToString(OnTop));
            writer.WriteAttributeString("seriestype", SeriesType.ToString());
            Series?.WriteXml(writer, "Series");
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "trendline") throw new Exception("Unexpected Node");
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "guid": Guid = new Guid(reader.Value); break;
                    case "caption": Caption = reader.Value; break;
                    case "type": Type = reader.Value.ParseEnum<TrendlineTypes>(); break;
                    case "order": EquationOrder = int.Parse(reader.Value); break;
                    case "color": Color = Color.FromArgb(int.Parse(reader.Value)); break;
                    case "dash": BorderDashStyle = reader.Value.ParseEnum<Borders.BorderStyles>(); break;
                    case "width": BorderWidth = int.Parse(reader.Value); break;
                    case "ontop": OnTop = IsTrue(reader.Value); break;
                    case "seriestype": SeriesType = reader.Value.ParseEnum<SeriesChartType>(); break;
                }
            reader.Read();
            if (isEmpty) return;
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Skip();
                    continue;
                }
                var variable = ReadUnknownElement(reader) as IVariable<string>;
                if (variable != null && variable.Name == "Series")
                    Series = variable;
            }
            reader.Read();
        }
    }

    /// <summary>
    /// The trendlines of a small multiple chart, saved as a "trendlines" element.
    /// </summary>
    public class TrendlineCollection : SerialisableObjectCollection<Trendline>
    {
        public TrendlineCollection() : base("trendlines") { }

        /// <summary>	The trendline with the given Guid, or null. </summary>
        public Trendline this[Guid guid] => this.FirstOrDefault(t => t.Guid == guid);
    }
}
