/*
 * Holds a table chart's name, its current category and series counts, and its limits (200 and 50
 * by default). It saves these as attributes of an empty tablechart element and reads them back.
 * With no name given, the name is a new guid in "N" format, which is 32 hex digits with no
 * hyphens. The two collection classes fix their XML element names, and the comment frame
 * collection adds lookup by guid.
 */
using System;
using TalmeVio.Xml.Serialization;
using System.Xml;
using TalmeVio.Resources;
using System.Linq;
using System.Globalization;

namespace TalmeVio.Model
{
    public class TableChart : SerialisableObject
    {
        public TableChart() : this(Guid.NewGuid().ToString("N")) 
        {
        }

        public TableChart(string chartName)
        {
            ChartName = chartName;
            CategoryCount = 0;
            SeriesCount = 0;
            MaxCategoryCount = 200;
            MaxSeriesCount = 50;
        }

        public string ChartName { get; private set; }
        public int CategoryCount { get; set; }
        public int SeriesCount { get; set; }
        public int MaxCategoryCount { get; set; }
        public int MaxSeriesCount { get; set; }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("tablechart");
            writer.WriteAttributeString("chartname", ChartName);
            // Invariant culture keeps the digits readable by the invariant int.Parse calls in
            // ReadXml, whatever the current culture.
            writer.WriteAttributeString("categorycount", CategoryCount.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("seriescount", SeriesCount.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("maxcategories", MaxCategoryCount.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("maxseries", MaxSeriesCount.ToString(CultureInfo.InvariantCulture));

            writer.WriteEndElement();
        }

        public override string ToString()
        {
            return "Chart of Table";
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "tablechart")
                throw new Exception("Unexpected Node");

            // This is captured before the attribute loop, because IsEmptyElement reads false once
            // the reader has moved onto an attribute.
            bool isEmpty = reader.IsEmptyElement;

            // Read any attributes
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "chartname":
                        ChartName = reader.Value;
                        break;
                    case "categorycount":
                        // Any count that is not a valid integer makes int.Parse throw, stopping
                        // the read.
                        CategoryCount = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "seriescount":
                        SeriesCount = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "maxcategories":
                        MaxCategoryCount = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "maxseries":
                        MaxSeriesCount = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    default:
                        break;
                }
            }

            // Nothing to read, just skip it
            if (isEmpty)
            { 
                reader.Read();
                return; 
            } 

            // Move to contents
            reader.Read();
 
            // Child elements are ignored; the loop stops only at the closing tablechart tag.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "tablechart":
                        reader.Read(); // Move to next node
                        return;
                    default:
                        reader.Skip();
                        break;
                }
            }
       }
    }

    public class TableChartCollection : SerialisableObjectCollection<TableChart>
    {
        public TableChartCollection()
            : base("tablecharts")
        {
        }
    }

    public class CommentFrameCollection : SerialisableObjectCollection<CommentFrame>
    {
        public CommentFrameCollection()
            : base("commentframes")
        {
        }

        public CommentFrame this[Guid Guid]
        {
            get
            {
                // A linear scan that returns the first frame with the guid, or null when none
                // matches.
                foreach (CommentFrame cf in this)
                {
                    if (cf.Guid == Guid)
                        return cf;
                }
                return null;
            }
        }
    }
}
