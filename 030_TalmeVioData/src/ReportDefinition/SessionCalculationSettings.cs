/*
 * Holds the names of a time hierarchy and its year, quarter and month levels for session
 * calculations. They are stored as attributes of a "sessioncalculationsettings" element named
 * after the properties. ReadXml accepts both the empty and the non-empty form of the element, and
 * ignores any children. Clone copies the four strings into a new instance.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    public class SessionCalculationSettings : SerialisableObject
    {
        public string TimeHierarchy { get; set; }
        public string YearsLevel { get; set; }
        public string QuartersLevel { get; set; }
        public string MonthsLevel { get; set; }


        /// <summary>
        /// True only when all four names are null or empty according to
        /// StringExtensions.IsNullOrEmpty.
        /// </summary>
        public bool IsEmpty => StringExtensions.IsNullOrEmpty(TimeHierarchy) && StringExtensions.IsNullOrEmpty(YearsLevel) && StringExtensions.IsNullOrEmpty(QuartersLevel) && StringExtensions.IsNullOrEmpty(MonthsLevel);

        public SessionCalculationSettings Clone()
        {
            return new SessionCalculationSettings
            {
                TimeHierarchy = TimeHierarchy,
                YearsLevel = YearsLevel,
                QuartersLevel = QuartersLevel,
                MonthsLevel = MonthsLevel
            };
        }


        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("sessioncalculationsettings");
            // The attribute names come from nameof, so they are "TimeHierarchy", "YearsLevel" and
            // so on. Renaming a property changes the XML name and stops older files from matching
            // in ReadXml.
            writer.WriteAttributeString(nameof(TimeHierarchy), TimeHierarchy);
            writer.WriteAttributeString(nameof(YearsLevel), YearsLevel);
            writer.WriteAttributeString(nameof(QuartersLevel), QuartersLevel);
            writer.WriteAttributeString(nameof(MonthsLevel), MonthsLevel);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "sessioncalculationsettings")
            {
                throw new Exception("Unexpected Node");
            }

            // Read before the attribute loop, because moving onto attributes changes what
            // IsEmptyElement reports.
            bool IsEmptyElement = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                // Attribute names are matched case-sensitively; unknown attributes are ignored,
                // and missing ones leave their properties unchanged.
                switch(reader.Name)
                {
                    case nameof(TimeHierarchy):
                        TimeHierarchy = reader.Value;
                        break;
                    case nameof(YearsLevel):
                        YearsLevel = reader.Value;
                        break;
                    case nameof(QuartersLevel):
                        QuartersLevel = reader.Value;
                        break;
                    case nameof(MonthsLevel):
                        MonthsLevel = reader.Value;
                        break;
                }
            }

            if (IsEmptyElement)
            {
                reader.Read();
                return;
            }

            // In the non-empty form, every child is skipped until the end tag, and then the reader
            // moves past it.
            reader.Read();
            while (true)
            {
                if (reader.LocalName == "sessioncalculationsettings")
                {
                    reader.Read();
                    return;
                }
                reader.Skip();
            }
        }
    }
}
