/*
 * Decides which members of a hierarchy a rule covers by testing them against a list of ascendant
 * variables. CheckMembers takes the members returned by GetMembersToQuery and works out which of
 * them fall under the ascendants. For a flat hierarchy it takes the member list directly;
 * otherwise it runs a report built around an AscendantCountCalculatedMember. Results go into the
 * inherited _membersRuleAppliesTo and _membersTested sets, and WriteXml and ReadXml round-trip the
 * hierarchy name and the ascendant list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.BusinessRules
{
    public class DescendantsRuleScope : CubeRuleScope, ICubeSetRuleScope
    {
        /// <summary>
        /// Exposes the Ascendants list itself through the interface, so it always reflects
        /// whichever list ReadXml last assigned.
        /// </summary>
        List<IVariable> ICubeSetRuleScope.Members { get { return Ascendants; } }
        public List<IVariable> Ascendants { get; private set; } = new List<IVariable>();

        public List<Search> Searches { get; private set; } = new List<Search>();

        public List<string> MdxSets { get; private set; } = new List<string>();

        public List<string> MdxMembers { get; private set; } = new List<string>();

        public override List<Range> GetDrivingRanges()
        {
            // Keeps only ascendants that are range variables with a valid range; other variables
            // give no driving range, so the result can be empty.
            return Ascendants.OfType<IRangeVariable>()
                .Where(rv => rv.RangeIsOK)
                .Select(rv => rv.Range)
                .ToList();
        }

        protected override IEnumerable<string> RetrieveMemberList(DataEngine de, Connection conn)
        {
            return RetrieveMemberList(de, conn, this);
        }

        public override void CheckMembers(DataEngine de, Connection conn, IEnumerable<string> members)
        {
            var membersToQuery = GetMembersToQuery(members);
            // With nothing left to query, this returns before any hierarchy lookup and adds
            // nothing to the tested set.
            if (membersToQuery.Items.Count == 0)
            {
                return;
            }

            int levelCount;
            levelCount = int.Parse(de.GetHierProp(conn, Hierarchy, "XL3_LEVEL_COUNT"), System.Globalization.CultureInfo.InvariantCulture);
            IEnumerable<string> membersFound;
            // Because of short-circuiting, the LEVEL_TYPE lookup on level 0 runs only when there
            // are exactly two levels; int.Parse throws if either property value is not an integer.
            if (levelCount == 1 || (levelCount == 2 && int.Parse(de.GetLevelProp(conn, Hierarchy, 0, "LEVEL_TYPE"), System.Globalization.CultureInfo.InvariantCulture) == 1))
            {
                // If the LevelCount is just 1, then we don't need to do any further calculation. The condition being taken care of right now is:
                // Only the All member is selected, and the show all setting is turned off
                membersFound = GetMemberList(de, conn);
            }
            else
            {
                // The calculated member carries the hierarchy and every member from GetMemberList
                // as its ascendants, and the report restricts it to the members being queried.
                var cm = new AscendantCountCalculatedMember();
                cm.Hierarchy = Hierarchy;
                foreach (var item in GetMemberList(de, conn))
                {
                    cm.Ascendants.Add(item);
                }

                var report = CreateFilteredReport(de, conn, membersToQuery, cm);
                membersFound = ExecuteReport(de, report);
            }

            if (membersFound != null)
            {
                _membersRuleAppliesTo.UnionWith(membersFound);
            }
            // Every queried member counts as tested, even when the lookup found nothing or
            // returned null.
            _membersTested.UnionWith(membersToQuery.Items);
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("descendantsrulescope");
            writer.WriteElementString("hierarchy", Hierarchy);
            WriteMemberList(writer, Ascendants, "ascendants", "asc");
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "descendantsrulescope")
            {
                throw new Exception("Unexpected Node");
            }
            // A self-closing element leaves the defaults in place; one Read moves past it.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                // Loops until the closing descendantsrulescope node and skips unknown children; a
                // later ascendants element replaces the list rather than adding to it.
                switch (reader.LocalName)
                {
                    case "descendantsrulescope":
                        reader.Read();
                        return;
                    case "hierarchy":
                        Hierarchy = reader.ReadElementContentAsString();
                        break;
                    case "ascendants":
                        Ascendants = ReadMemberList(reader, "ascendants", "asc");
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
