/*
 * Decides which hierarchy members a rule covers by comparing their position with one chosen member
 * through a comparison operator. Both inputs are variables: their valid ranges drive the rule, and
 * their values feed an AncestorPositionComparerCalculatedMember in a filtered report. Matches and
 * tested members go into the inherited sets. The XML form holds the hierarchy name and the two
 * variables, which are recognised on reading by variable name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Model.BusinessRules {
    public class PositionComparisonRuleScope : CubeRuleScope {
        public IVariable<string> Member { get; set; }
        public IVariable<ComparisonOperators> Comparison { get; set; }

        public override List<Range> GetDrivingRanges() {
            var list = new List<Range>();
            // Member's range comes first, then Comparison's. Each is added only if it is a range
            // variable with a valid range, so the list holds zero to two entries.
            if (Member is IRangeVariable mv && mv.RangeIsOK) {
                list.Add(mv.Range);
            }
            if (Comparison is IRangeVariable cv && cv.RangeIsOK) {
                list.Add(cv.Range);
            }
            return list;
        }

        protected override IEnumerable<string> RetrieveMemberList(DataEngine de, Connection conn) {
            var member = Member?.Value;
            // The member list is just the compared member, or empty when Member or its value is
            // null.
            return member != null ? new[] { member } : Enumerable.Empty<string>();
        }

        public override void CheckMembers(DataEngine de, Connection conn, IEnumerable<string> members) {
            var membersToQuery = GetMembersToQuery(members);
            if (membersToQuery.Items.Count == 0) {
                return;
            }

            var cm = new AncestorPositionComparerCalculatedMember();
            // Requires Member and Comparison to be set; if either is null, a
            // NullReferenceException is thrown here.
            cm.CompareMember = Member.Value;
            cm.Comparison = Comparison.Value;

            var report = CreateFilteredReport(de, conn, membersToQuery, cm);
            var membersFound = ExecuteReport(de, report);
            if (membersFound != null) {
                _membersRuleAppliesTo.UnionWith(membersFound);
            }
            _membersTested.UnionWith(membersToQuery.Items);
        }

        public override void WriteXml(XmlWriter writer) {
            writer.WriteStartElement("positioncomparisonrulescope");
            writer.WriteElementString("hierarchy", Hierarchy);

            // A null variable writes nothing, so after reading back that property stays null.
            Member?.WriteXml(writer, "member");
            Comparison?.WriteXml(writer, "comparison");

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader) {
            if (reader.LocalName != "positioncomparisonrulescope") {
                throw new Exception("Unexpected Node");
            }
            if (reader.IsEmptyElement) {
                reader.Read();
                return;
            }

            reader.Read();
            while (true) {
                switch (reader.LocalName) {
                    case "positioncomparisonrulescope":
                        reader.Read();
                        return;
                    case "hierarchy":
                        Hierarchy = reader.ReadElementContentAsString();
                        break;
                    default:
                        IVariable v = ReadUnknownElement(reader) as IVariable;
                        if (v == null) {
                            break;
                        }
                        // Non-variable elements and variables with other names are ignored. A
                        // member or comparison variable of the wrong value type is assigned as
                        // null by the as cast.
                        switch (v.Name) {
                            case "member":
                                Member = v as IVariable<string>;
                                break;
                            case "comparison":
                                Comparison = v as IVariable<ComparisonOperators>;
                                break;
                        }
                        break;
                }
            }
        }
    }
}
