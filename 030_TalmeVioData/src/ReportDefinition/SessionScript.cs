/*
 * Holds a free-form session script as a "sessioncalculation" element of type "userscript" whose
 * only data is the expression attribute. Two scripts count as the same declaration only when their
 * expression texts are identical, so any edit to the text makes a merge append rather than
 * replace.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    public class SessionScript : ReportObject, ISessionCalculation
    {
        public SessionCalculationType Type => SessionCalculationType.Script;

        public string Expression { get; set; }

        public int Order { get; set; }

        public bool DeclarationMatches(ISessionCalculation other)
        {
            if (Type != other.Type)
            {
                return false;
            }
            SessionScript otherScript = other as SessionScript;
            // A case-sensitive, exact string comparison; whitespace differences count as different
            // scripts.
            return Expression == otherScript.Expression;
        }

        #region XmlSerialization
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("sessioncalculation");
            writer.WriteAttributeString("type", "userscript");
            writer.WriteAttributeString("expression", Expression);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "sessioncalculation")
            {
                throw new Exception("Unexpected Node");
            }

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "expression":
                        Expression = reader.Value;
                        break;
                }
            }

            // Steps past the childless element after reading its attributes; any other attributes
            // are ignored.
            reader.Read();
        }
        #endregion

    }
}
