/*
 * Describes a user-defined calculated member for a session and stores it as a "sessioncalculation"
 * element of type "usermember", with every value held in attributes. DeclarationMatches decides
 * when two members are the same declaration for merging. The unique-name helpers build a bracketed
 * MDX-style name from the parent member or the hierarchy and the caption. Order is not serialised
 * here; the owning collection sets it when the object is created.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    public class SessionMember : ReportObject, ISessionCalculation
    {
        public SessionCalculationType Type => SessionCalculationType.Member;

        public string Caption { get; set; }
        public string Expression { get; set; }
        public bool Visible { get; set; }
        public string FormatString { get; set; }

        public string ParentUniqueName { get; set; }
        public string HierarchyUniqueName { get; set; }
        public string HierarchyProviderId { get; set; }

        public int SolveOrder { get; set; }
        public string ScopeIsolation { get; set; }
        public string AssociatedMeasureGroup { get; set; }
        public string DisplayFolder { get; set; }

        public int Order { get; set; }

        /// <summary>
        /// Two members match when they share a hierarchy, a caption and a parent, with a null
        /// parent treated as equal to an empty one. The hierarchy is compared as is, so null and ""
        /// differ there.
        /// </summary>
        public bool DeclarationMatches(ISessionCalculation other)
        {
            if (Type != other.Type)
            {
                return false;
            }

            // After the type check, any calculation reporting the Member type is assumed to be a
            // SessionMember.
            SessionMember otherMember = other as SessionMember;
            return HierarchyUniqueName == otherMember.HierarchyUniqueName && (ParentUniqueName ?? "") == (otherMember.ParentUniqueName ?? "") && Caption == otherMember.Caption;
        }


        /// <summary>
        /// For example, cube "Sales", parent "[Geo].[All]" and caption "A]B" give
        /// "[Sales].[Geo].[All].[A]]B]".
        /// </summary>
        public string GetCalculatedUniqueName(string cubeName)
        {
            return $"[{cubeName}].{GetCubelessCalculatedUniqueName()}";
        }

        /// <summary>
        /// The parent member takes priority over the hierarchy. With neither set, the name is just
        /// the bracketed caption.
        /// </summary>
        public string GetCubelessCalculatedUniqueName()
        {
            if (!string.IsNullOrEmpty(ParentUniqueName))
            {
                return ParentUniqueName + ".[" + CaptionForUniqueName + "]";
            }
            if (!string.IsNullOrEmpty(HierarchyUniqueName))
            {
                return HierarchyUniqueName + ".[" + CaptionForUniqueName + "]";
            }
            return "[" + CaptionForUniqueName + "]";
        }
        /// <summary>
        /// A closing bracket is doubled so it can sit inside brackets. Caption must not be null
        /// here.
        /// </summary>
        public string CaptionForUniqueName => Caption.Replace("]", "]]");

        #region XmlSerialization
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("sessioncalculation");
            writer.WriteAttributeString("type", "usermember");
            writer.WriteAttributeString("name", Caption);
            writer.WriteAttributeString("expression", Expression);
            writer.WriteAttributeString("formatstring", FormatString);
            writer.WriteAttributeString("parentmember", ParentUniqueName);
            writer.WriteAttributeString("parenthierarchy", HierarchyUniqueName);
            // The provider id attribute is written only when it has a value, so ReadXml leaves the
            // property unchanged when it is absent.
            if(!StringExtensions.IsNullOrEmpty(HierarchyProviderId))
                writer.WriteAttributeString("parenthierarchyProviderId", HierarchyProviderId);
            // Written as "1" or "0". On reading, only "1" counts as true.
            writer.WriteAttributeString("visible", Visible ? "1" : "0");
            writer.WriteAttributeString("solveorder", SolveOrder.ToString());
            writer.WriteAttributeString("scopeisolation", ScopeIsolation);
            writer.WriteAttributeString("associatedmeasuregroup", AssociatedMeasureGroup);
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
                    case "formatstring":
                        FormatString = reader.Value;
                        break;
                    case "parentmember":
                        ParentUniqueName = reader.Value;
                        break;
                    case "parenthierarchy":
                        HierarchyUniqueName = reader.Value;
                        break;
                    case "parenthierarchyProviderId":
                        HierarchyProviderId = reader.Value;
                        break;
                    case "visible":
                        Visible = reader.Value == "1";
                        break;
                    case "solveorder":
                        // An empty solveorder becomes 0. A non-numeric value makes Convert.ToInt32
                        // throw.
                        if (string.IsNullOrEmpty(reader.Value))
                        {
                            SolveOrder = 0;
                            break;
                        }
                        SolveOrder = Convert.ToInt32(reader.Value);
                        break;
                    case "scopeisolation":
                        ScopeIsolation = reader.Value;
                        break;
                    case "associatedmeasuregroup":
                        AssociatedMeasureGroup = reader.Value;
                        break;
                    case "displayfolder":
                        DisplayFolder = reader.Value;
                        break;
                }
            }

            // One Read moves from the attributes past the element. This relies on the element
            // having no children, as WriteXml produces.
            reader.Read();
        }
        #endregion
    }
}
