/*
 * Defines a report display object and a collection of them. Report adds its identifiers, names,
 * model number and two flags to the attributes of the shared DisplayObject element, through the
 * WriteAttributes and ReadAttribute hooks. ReportCollection serialises a list of reports under a
 * powerbireports element.
 */
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PowerBI
{
    public class Report : DisplayObject
    {
        public Report() : base() { }

        public string ReportID { get; set; }

        public string WebUrl { get; set; }

        public string ReportName { get; set; }

        public string DatasetID { get; set; }

        public int ModelID { get; set; }

        public bool IsOwnedByMe { get; set; }

        public bool IsOriginalPbixReport { get; set; }

        /// <summary>Returns the XmlElementName of the derived object</summary>
        protected override string XmlElementName => "powerbireport";

        /// <summary>
        /// This runs while the base element's start tag is still open, so it may write attributes
        /// only and no child elements.
        /// </summary>
        protected override void WriteAttributes(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("reportid", this.ReportID);
            writer.WriteAttributeString("weburl", this.WebUrl);
            writer.WriteAttributeString("reportname", this.ReportName);
            writer.WriteAttributeString("datasetid", this.DatasetID);
            // The model id is written in invariant culture so that int.Parse with the same culture
            // reads it back.
            writer.WriteAttributeString("modelid", this.ModelID.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("isownedbyme", SerialisableObject.BoolToString(this.IsOwnedByMe));
            writer.WriteAttributeString("isoriginalpbixreport", this.IsOriginalPbixReport.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Called for each attribute that DisplayObject.ReadXml does not handle itself. Unknown
        /// names are ignored.
        /// </summary>
        protected override void ReadAttribute(XmlReader reader)
        {
            switch (reader.Name)
            {
                case "reportid":
                    this.ReportID = reader.Value;
                    break;
                case "weburl":
                    this.WebUrl = reader.Value;
                    break;
                case "reportname":
                    this.ReportName = reader.Value;
                    break;
                case "datasetid":
                    this.DatasetID = reader.Value;
                    break;
                case "modelid":
                    // int.Parse throws on text that is not an integer, and the exception ends the
                    // read of the whole object.
                    this.ModelID = int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "isownedbyme":
                    this.IsOwnedByMe = IsTrue(reader.Value);
                    break;
                case "isoriginalpbixreport":
                    this.IsOriginalPbixReport = IsTrue(reader.Value);
                    break;
                default:
                    // unrecognised attribute
                    break;
            }
        }
    }

    public class ReportCollection : SerialisableObjectCollection<Report>
    {
        public ReportCollection()
            : base("powerbireports")
        {
            // Empty
        }
    }
}
