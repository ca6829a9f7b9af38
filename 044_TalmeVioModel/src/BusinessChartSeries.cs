using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Model.Charting;
using TalmeVio.Xml.Serialization;
using System;

namespace TalmeVio.Model
{
    /// <summary>
    /// A series of a business chart: its calculation, the columns its values come from and the styles applied to it.
    /// </summary>
    public class BusinessChartSeries : SerialisableObject, IGuidObject
    {
        /// <summary>
        /// The series style
        /// </summary>
        public const string SeriesStyle = "series";
        /// <summary>
        /// The positive style
        /// </summary>
        public const string PositiveStyle = "positive";
        /// <summary>
        /// The negative style
        /// </summary>
        public const string NegativeStyle = "negative";
        /// <summary>
        /// The zero style
        /// </summary>
        public const string ZeroStyle = "zero";
        /// <summary>
        /// The total style
        /// </summary>
        public const string TotalStyle = "total";
        /// <summary>
        /// The forecast style
        /// </summary>
        public const string ForecastStyle = "forecast";
        /// <summary>
        /// The background style
        /// </summary>
        public const string BackgroundStyle = "background";

        /// <summary>
        /// Custom attributes of this series
        /// </summary>
        public AttributeCollection CustomAttributes
        {
            get; 
            private set;
        } = new AttributeCollection();

        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessChartSeries"/> class.
        /// </summary>
        public BusinessChartSeries()
        {
            // Each series gets a new Guid; ReadXml replaces it with the stored one, so lookups by
            // Guid work across a save and reload.
            Guid = Guid.NewGuid();
            Calculation = CalculationTypes.Value;
            CalculationColumns = new List<int>();
            Styles = new Dictionary<string, CustomSeriesTemplate>();
        }

        /// <summary>
        /// Gets the Unique Identifier for this object.
        /// </summary>
        public Guid Guid
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the caption template.
        /// </summary>
        /// <value>
        /// The caption template.
        /// </value>
        public string CaptionTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the caption generated from the caption template.
        /// </summary>
        /// <value>
        /// The caption.
        /// </value>
        public string Caption
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the calculation type.
        /// </summary>
        /// <value>
        /// The calculation.
        /// </value>
        public CalculationTypes Calculation
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type of the chart.
        /// </summary>
        /// <value>
        /// The type of the chart.
        /// </value>
        public SeriesChartType ChartType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the 'extended' type of the chart.
        /// </summary>
        public SeriesChartTypeEx ChartTypeEx
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the category column.
        /// </summary>
        /// <value>
        /// The category column.
        /// </value>
        public int CategoryColumn
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the related measure.
        /// </summary>
        public string RelatedMeasure { get; set; }

        /// <summary>
        /// Gets the calculation columns. Indexes of the columns the values are read from.
        /// </summary>
        /// <value>
        /// The calculation columns.
        /// </value>
        public List<int> CalculationColumns
        {
            get; private set;
        }

        /// <summary>
        /// Get the styles associated with this series.
        /// </summary>
        /// <value>
        /// The styles.
        /// </value>
        public Dictionary<string, CustomSeriesTemplate> Styles
        {
            get; private set;
        }

        /// <summary>
        /// Gets or sets the format string.
        /// </summary>
        /// <remarks>
        /// The format string used by the chart.  e.g. $#,##0.0;($#,##0.0)
        /// </remarks>
        public string FormatString
        {
            get; set;
        }

        /// <summary>
        /// Writes the XML for this business chart series to the supplied XML Writer.
        /// </summary>
        /// <param name="writer">The XML writer.</param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("businesschartseries");
            writer.WriteAttributeString("guid", Guid.ToString());
            // If CaptionTemplate is null, it is written as an empty value and reads back as an
            // empty string, not null.
            writer.WriteAttributeString("captiontemplate", CaptionTemplate);
            writer.WriteAttributeString("calculation",
                        ((int)Calculation).ToString(CultureInfo.InvariantCulture));

            writer.WriteAttributeString("charttype",
                        ((int)ChartType).ToString(CultureInfo.InvariantCulture));

            writer.WriteAttributeString("charttypeex",
                        ((int)ChartTypeEx).ToString(CultureInfo.InvariantCulture));

            // FormatString is only written when it is set, so an unset value stays null after
            // reload instead of becoming an empty string.
            if (FormatString != null)
            {
                writer.WriteAttributeString("formatstring", FormatString);
            }

            if (RelatedMeasure != null)
            {
                writer.WriteAttributeString("relatedmeasure", RelatedMeasure);
            }

            writer.WriteElementString("categorycolumn",
                                    CategoryColumn.ToString(CultureInfo.InvariantCulture));

            // Column indexes are written in list order with InvariantCulture, and ReadXml parses
            // them back the same way.
            CalculationColumns.WriteXml(writer, "calculationcolumns", "column", 
                                        (i) => i.ToString(CultureInfo.InvariantCulture), false);

            WriteStyles(writer);

            CustomAttributes.WriteXml(writer);

            writer.WriteEndElement();
        }

        private void WriteStyles(XmlWriter writer)
        {
            Dictionary<string, CustomSeriesTemplate> styles = Styles;

            writer.WriteStartElement("styles");
            foreach (KeyValuePair<string, CustomSeriesTemplate> pair in styles)
            {
                writer.WriteStartElement("style");
                writer.WriteAttributeString("name", pair.Key);
                pair.Value.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the XML into this object using the supplied XML reader.
        /// </summary>
        /// <param name="reader">The XML reader.</param>
        /// <exception cref="Exception">Unexpected Node</exception>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "businesschartseries")
                throw new Exception("Unexpected Node");

            // Styles are cleared so that loading replaces the styles and does not merge them,
            // which avoids duplicate-key errors from Add in ReadStyle.
            Styles.Clear();

            // This must be read before the attribute loop, which moves the reader off the element
            // node.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        Guid = new Guid(reader.Value);
                        break;
                    case "captiontemplate":
                        CaptionTemplate = reader.Value;
                        break;
                    case "calculation":
                        Calculation = (CalculationTypes)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "charttype":
                        // These two casts use int.Parse without a culture, and a number outside
                        // the enum passes through unchecked.
                        ChartType = (SeriesChartType)int.Parse(reader.Value);
                        break;
                    case "charttypeex":
                        ChartTypeEx = (SeriesChartTypeEx)int.Parse(reader.Value);
                        break;
                    case "formatstring":
                        FormatString = reader.Value;
                        break;
                    case "relatedmeasure":
                        RelatedMeasure = reader.Value;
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
                switch (reader.LocalName)
                {
                    case "businesschartseries":
                        reader.Read();
                        return;
                    case "categorycolumn":
                        // ReadElementContentAsInt consumes the whole element and leaves the reader
                        // on the next node, so no extra Read is needed.
                        CategoryColumn = reader.ReadElementContentAsInt();
                        break;
                    case "calculationcolumns":
                        CalculationColumns.ReadXml(reader, "calculationcolumns", "column", 
                                                    (s) => int.Parse(s, CultureInfo.InvariantCulture));
                        break;
                    case "styles":
                        ReadStyles(reader);
                        break;
                    case "attrs":
                        CustomAttributes.ReadXml(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        private void ReadStyles(XmlReader reader)
        {
            if (reader.LocalName != "styles")
                throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "styles":
                        reader.Read();
                        return;
                    case "style":
                        ReadStyle(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
        /// <summary>
        /// A style is added only when it has both a name attribute and a customseriestemplate
        /// child; otherwise it is dropped without error.
        /// </summary>
        private void ReadStyle(XmlReader reader)
        {
            bool isEmpty = reader.IsEmptyElement;
            string name = null;
            CustomSeriesTemplate styleTemplate = null;

            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "name")
                    name = reader.Value;
            }
            // A self-closing style has no template, so it is skipped and nothing is added.
            if (isEmpty)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "style":
                        if (name != null && styleTemplate != null)
                        {
                            // Add throws if the same style name occurs twice in one styles
                            // element.
                            Styles.Add(name, styleTemplate);
                        }
                        reader.Read();
                        return;
                    case "customseriestemplate":
                        // If the element repeats, a new template is made each time, so the last
                        // one read is the one added.
                        styleTemplate = new CustomSeriesTemplate();
                        styleTemplate.ReadXml(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Calculation type
        /// </summary>
        public enum CalculationTypes
        {
            /// <summary>
            /// Returns the value for the given column
            /// </summary>
            Value,
            /// <summary>
            /// Returns the variance for the columns: 'col 2 - col 1'
            /// </summary>
            Variance,
            /// <summary>
            /// Returns the variance percentage for the given columns
            /// </summary>
            VariancePercent,
            /// <summary>
            /// Shows Value using colum 0 if column 1 is zero, forecast using column 1
            /// </summary>
            ValueOrForecast,
            /// <summary>
            /// Returns a cumulated value for each column: current + previous
            /// </summary>
            Cumulative,
            Rebase,
            Target
        }

        /// <summary>
        /// Series setup for Variance chart type
        /// </summary>
        public static class Variance
        {
            /// <summary>
            /// Column index where budget values are stored
            /// </summary>
            public const int BudgetCalcColIdx = 0;
            /// <summary>
            /// Column index where Actual values are stored
            /// </summary>
            public const int ActualCalcColIdx = 1;
            /// <summary>
            /// Total numbers of columns for Variance chart type
            /// </summary>
            public const int ColumnCount = 2;
        }

        /// <summary>
        /// Series setup for Value chart type
        /// </summary>
        public static class Value
        {
            /// <summary>
            /// Column index where value is stored
            /// </summary>
            public const int ValueCalcColIdx = 0;
            /// <summary>
            /// Total numbers of columns for Value chart type
            /// </summary>
            public const int ColumnCount = 1;
        }

        /// <summary>
        /// Series setup for Forecast chart type
        /// </summary>
        public static class Forecast
        {
            /// <summary>
            /// Column index where value for forecast values are stored
            /// </summary>
            public const int ForecastCalcColIdx = 0;
            /// <summary>
            /// Column index where actual values are stored
            /// </summary>
            public const int ActualCalcColIdx = 1;
            /// <summary>
            /// Total numbers of columns for Forecast chart type
            /// </summary>
            public const int ColumnCount = 2;
        }
    }

    /// <summary>
    /// Collection of <see cref="BusinessChartSeries"/>.
    /// </summary>
    public class BusinessChartSeriesCollection : SerialisableObjectCollection<BusinessChartSeries>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessChartSeriesCollection"/> class.
        /// </summary>
        public BusinessChartSeriesCollection() : base("businesschartseriescollection")
        {
        }

        /// <summary>
        /// Gets the <see cref="BusinessChartSeries"/> with the specified unique identifier.
        /// </summary>
        /// <value>
        /// The <see cref="BusinessChartSeries"/>.
        /// </value>
        /// <param name="guid">The unique identifier.</param>
        /// <returns>The series, or <c>null</c> if none has the identifier.</returns>
        public BusinessChartSeries this[Guid guid]
        {
            get
            {
                // Linear search that returns the first series with the Guid, or null if none
                // matches.
                return this.FirstOrDefault(bps => bps.Guid == guid);
            }
        }
    }
}
