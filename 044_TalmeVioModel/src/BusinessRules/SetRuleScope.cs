using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Data;
using System.Linq;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.BusinessRules
{
    /// <summary>
    /// The rule scope for running a rule over a set of members
    /// The set of members can come from a range, a go-forward search, an immediate search, or an MDX set or member
    /// </summary>
    public class SetRuleScope : CubeRuleScope, ICubeSetRuleScope
    {
        /// <summary>
        /// Only members that are range variables with a usable range drive the scope; searches, MDX
        /// sets and other variables add no driving range.
        /// </summary>
        public override List<Range> GetDrivingRanges()
        {
            return Members
                .OfType<IRangeVariable>()
                .Where(rv => rv.RangeIsOK)
                .Select(rv => rv.Range)
                .ToList();
        }

        /// <summary>
        /// Set scopes accept calculated members, since the listed members need not be plain cube
        /// members.
        /// </summary>
        public override bool AllowCalculatedMembers => true;

        /// <summary>
        /// The members used in the set rule scope
        /// </summary>
        public List<IVariable> Members { get; private set; } = new List<IVariable>();

        /// <summary>
        /// The searches used in the scope
        /// </summary>
        public List<Search> Searches { get; private set; } = new List<Search>();
        /// <summary>
        /// The MDX sets used in the scope
        /// </summary>
        public List<string> MdxSets { get; private set; } = new List<string>();
        /// <summary>
        /// The MDX members used in the scope
        /// </summary>
        public List<string> MdxMembers { get; private set; } = new List<string>();

        /// <summary>
        /// Get the member list specified in the scope
        /// </summary>
        /// <param name="de"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        protected override IEnumerable<string> RetrieveMemberList(DataEngine de, Connection conn)
        {
            // Delegates to the shared overload, passing this scope as the member source.
            return RetrieveMemberList(de, conn, this);
        }

        /// <summary>
        /// Check that the specified members are in the scope
        /// </summary>
        /// <param name="de"></param>
        /// <param name="conn"></param>
        /// <param name="members"></param>
        public override void CheckMembers(DataEngine de, Connection conn, IEnumerable<string> members)
        {
            // Only the members that still need querying are checked; if none remain, the tracked
            // sets are left unchanged.
            ListSelectionItem lsi = GetMembersToQuery(members);
            if (lsi.Items.Count == 0)
            {
                // No members to check so return
                return;
            }

            // Check the passed in members against the members in the scope
            var members2 = GetMemberList(de, conn);

            // Both sets are unions, so repeated checks accumulate members and duplicates collapse.
            _membersRuleAppliesTo.UnionWith(members2);
            _membersTested.UnionWith(lsi.Items);
        }

        /// <summary>
        /// Write to the report format
        /// </summary>
        /// <param name="writer"></param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("setrulescope");

            writer.WriteElementString("hierarchy", Hierarchy);

            // Searches, MDX sets and MDX members are not written; only the hierarchy and member
            // variables round-trip.
            WriteMemberList(writer, Members, "members", "mem");

            writer.WriteEndElement();
        }

        /// <summary>
        /// Read from the report format
        /// </summary>
        /// <param name="reader"></param>
        public override void ReadXml(XmlReader reader)
        {
            // The reader must sit on the scope's own start element; any other node is rejected.
            if (reader.LocalName != "setrulescope")
            {
                throw new Exception("Unexpected Node");
            }

            // A self-closing element has no end tag, so reading past it once finishes the scope
            // with its defaults.
            bool empty = reader.IsEmptyElement;
            if (empty)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // Loops until the closing tag; each case must move the reader forward or the loop
            // never ends.
            for (;;)
            {
                switch (reader.LocalName)
                {
                    // Reaching the scope's end tag consumes it and leaves the reader on the
                    // following node.
                    case "setrulescope":
                        reader.Read();
                        return;

                    case "hierarchy":
                        Hierarchy = reader.ReadElementContentAsString();
                        break;

                    case "members":
                        Members = ReadMemberList(reader, "members", "mem");
                        break;

                    default:
                        // Unknown children are skipped whole, so newer content is ignored when
                        // reading.
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
