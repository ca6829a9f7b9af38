/*
 * Describes a user-defined named set for a session and stores it as a "sessioncalculation" element
 * of type "userset", with caption, expression, visibility, dynamic flag and display folder as
 * attributes. Sets are matched for merging by caption alone. The unique name is the bracketed
 * caption, with the cube name in front when one is given.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    public class SessionSet : ReportObject, ISessionCalculation
    {
        public SessionCalculationType Type => SessionCalculationType.Set;

        public string Caption { get; set; }
        public string Expression { get; set; }
        public bool Visible { get; set; }
        public bool Dynamic { get; set; }
        public string DisplayFolder { get; set; }

        public int Order { get; set; }

        public bool DeclarationMatches(ISessionCalculation other)
        {
            if (Type != other.Type)
            {
                return false;
            }

            SessionSet otherSet = other as SessionSet;
            // Only the caption identifies a set, so a set with the same name but a new expression
            // replaces the old one during a merge.
            return Caption == otherSet.Caption;
        }

        public string GetCalculatedUniqueName(string cubeName)
        {
            return $"[{cubeName}].{GetCubelessCalculatedUniqueName()}";
        }

        /// <summary>
        /// For example, caption "Top]10" gives "[Top]]10]", and with cube "Sales" it gives
        /// "[Sales].[Top]]10]". Unlike SessionMember, no hierarchy or parent prefix is used.
        /// </summary>
        public string GetCubelessCalculatedUniqueName()
        {
            return "[" + CaptionForUniqueName + "]";
        }
        private string CaptionForUniqueName => Caption.Replace("]", "]]");


        #region XmlSerialization
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("sessioncalculation");
            writer.WriteAttributeString("type", "userset");
            writer.WriteAttributeString("name", Caption);
            writer.WriteAttributeString("expression", Expression);
            // The booleans go through BoolToString here and come back through IsTrue in ReadXml,
            // so the text format is whatever those paired helpers use.
            writer.WriteAttributeString("visible", BoolToString(Visible));
            writer.WriteAttributeString("dynamic", BoolToString(Dynamic));
            writer.WriteAttributeString("displayfolder", DisplayFolder);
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
                    case "name":
                        Caption = reader.Value;
                        break;
                    case "expression":
                        Expression = reader.Value;
                        break;
                    case "visible":
                        Visible = IsTrue(reader.Value);
                        break;

                    case "dynamic":
                        Dynamic = IsTrue(reader.Value);
                        break;
                    case "displayfolder":
                        DisplayFolder = reader.Value;
                        break;
                }
            }

            // Moves past the childless element once its attributes are read; absent attributes
            // leave their properties unchanged.
            reader.Read();
        }
        #endregion
    }
}
