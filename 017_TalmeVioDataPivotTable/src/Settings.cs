/*
 * Holds the pivot table limits on source row count and report cell count, plus a file path, and
 * serialises the two limits as attributes of a settings element. The constructor sets the default
 * limits, and ReadXml overwrites only the attributes it finds.
 */
using System;

using TalmeVio.Xml.Serialization;
using System.Xml.Serialization;
using System.Xml;
using TalmeVio;
using System.Globalization;

namespace TalmeVio.Data.PivotTable
{
	public class Settings : SerialisableObject, IPivotTableSettings
	{
		public Settings()
		{
            DataSourceMaxRowCount = 100000;
            ReportMaxCellCount = 10000000;
		}

        #region SerialisableObject implementation

        public override void ReadXml(XmlReader reader)
        {
            // The reader must already be positioned on the settings element.
            if (reader.LocalName != "settings") throw new Exception("Unexpected Node");

            // Read before moving to the attributes, because IsEmptyElement is false once the
            // reader sits on an attribute node.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                // Unknown attributes are ignored; an unparsable number makes int.Parse throw.
                switch (reader.Name)
                {
                    case "dsmaxrowcount":
                        DataSourceMaxRowCount = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "repmaxcellcount":
                        ReportMaxCellCount = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                }
            }

            if (isEmpty)
            {
                reader.Read();
                return;
            }

            reader.Read();
            // Skips any child content until the closing settings tag, then reads past it.
            while (true)
            {
                if (reader.LocalName == "settings")
                {
                    reader.Read();
                    break;
                }
                else
                {
                    reader.Skip();
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            // FilePath is not written, so it does not round-trip through XML.
            writer.WriteStartElement("settings");

            writer.WriteAttributeString("dsmaxrowcount", this.DataSourceMaxRowCount.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("repmaxcellcount", this.ReportMaxCellCount.ToString(CultureInfo.InvariantCulture));

            writer.WriteEndElement();
        }

        #endregion

        #region IPivotTableSettings interface
        
        public int DataSourceMaxRowCount { get; set; }

        public int ReportMaxCellCount { get; set; }

        public string FilePath { get; set; }
        
        #endregion
	}
}
