using System;
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Freestyle
{
    public class FreestyleAxis : SerialisableObject
    {
        public FreestyleAxis() { }
        public FreestyleAxis(Data.ReportDefinition.Axes id) { ID = id; }

        public Data.ReportDefinition.Axes ID { get; private set; }

        /// <summary>
        /// The max number of parent blanks as we go down an unbalanced or non structured hierarchy
        /// before the recursive de-dup algorithm simplfies down the nested blank tuple placeholders.
        /// </summary>
        public int MaxBlanksAllowedBeforeBreak { get; set; } = 1;

        /// <summary>
        /// For drill down this should be false, but for refersh should be TRUE as we want to strip out nulls as WYSIWYG.
        /// </summary>        
        public bool SuppressNullsOnRefresh { get; set; } = true;
        /// <summary>
        /// For drill down this should be false, but for refersh should be TRUE as we want to strip out zeros as WYSIWYG.
        /// </summary>
        public bool SuppressZerosOnRefresh { get; set; }
        public bool DrillHierarchyReversed { get; set; }

        public bool HasSuppressionOnRefresh => SuppressNullsOnRefresh || SuppressZerosOnRefresh;

        /// <summary>
        /// Resets to 0, not to the initial value of 1, so XML without maxblanksbeforebreak reads
        /// back as 0; the suppression flags are not reset.
        /// </summary>
        private void ResetSettings() => MaxBlanksAllowedBeforeBreak = 0;

        public void CopySettings(FreestyleAxis source)
        {
            DrillHierarchyReversed = source.DrillHierarchyReversed;
            MaxBlanksAllowedBeforeBreak = source.MaxBlanksAllowedBeforeBreak;

            SuppressNullsOnRefresh = source.SuppressNullsOnRefresh;
            SuppressZerosOnRefresh = source.SuppressZerosOnRefresh;
        }

        /// <summary>
        /// Reads from XML.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "freestyleAxis")
                throw new Exception("Unexpected Node");

            ResetSettings();
            // Must be read before the attribute loop, since moving onto attributes changes what
            // IsEmptyElement reports.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "id":
                        // Throws on a non-numeric id; any integer is accepted even if it names no
                        // defined axis.
                        ID = (Data.ReportDefinition.Axes)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    case "drillhierarchyreversed":
                        DrillHierarchyReversed = IsTrue(reader.Value);
                        break;
                    case "maxblanksbeforebreak":
                        MaxBlanksAllowedBeforeBreak = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                    // Previous versions saved out these values with earlier names.
                    case "hidenullonrefresh":
                    // Old and new names both feed the same flag; if both are present the later
                    // attribute in the element wins.
                    case "hidenullondrill":
                        SuppressNullsOnRefresh = IsTrue(reader.Value);
                        break;
                    case "hidezeroonrefresh":
                    case "hidezeroondrill":
                        SuppressZerosOnRefresh = IsTrue(reader.Value);
                        break;
                    default:
                        break;
                }
            }

            // An empty element has no end tag, so one Read moves past it; otherwise child content
            // is skipped up to the end tag.
            if (isEmpty)
                reader.Read();
            else
            {
                reader.Read();
                // Child elements are skipped whole, so the loop stops only on the closing
                // freestyleAxis tag.
                while (reader.LocalName != "freestyleAxis")
                {
                    // To allow for upgraded versions.
                    reader.Skip();
                }

                reader.Read();
            }
        }

        /// <summary>
        /// Writes to XML.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("freestyleAxis");

            writer.WriteAttributeString("id", ((int)ID).ToString());
            writer.WriteAttributeString("drillhierarchyreversed", BoolToString(DrillHierarchyReversed));
            writer.WriteAttributeString("maxblanksbeforebreak", MaxBlanksAllowedBeforeBreak.ToString(CultureInfo.InvariantCulture));
            // Written only under the refresh names; the drill names are accepted on reading alone.
            writer.WriteAttributeString("hidenullonrefresh", BoolToString(SuppressNullsOnRefresh));
            writer.WriteAttributeString("hidezeroonrefresh", BoolToString(SuppressZerosOnRefresh));
            writer.WriteEndElement();
        }
    }
}
