/*
 * Resolves a member navigation request to a single member by querying level and member metadata
 * through the data engine. The navigation type and offset choose the strategy: a position counted
 * from the start or end of a level, the root level, a neighbour within the member's own level, or
 * the default member itself. Several types jump with goto case into the level-position cases after
 * replacing the item with the unique name of the hierarchy's level 1. Whatever is found is turned
 * into a MemberInfo, and finding nothing raises a MetadataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable
{
    public class TwoPassQueryOptimiser : Common.TwoPassQueryOptimiser
    {
        public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc)
            : base(wb, de, ssc)
        {
        }

        public override MemberInfo GetMemberNavigate(Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple)
        {
            // A missing offset and an offset of zero both become 1.
            int no = offset ?? 1;
            if (no == 0)
                no = 1;

            MemberNavigateTypes navigation = GetMemberNavigateType(navigateType);
            Dictionary<string, string> member = null;
            switch (navigation)
            {
                case MemberNavigateTypes.LeadLevelMember:
                    // A negative offset counts from the end of the level instead; -2 becomes 2 and
                    // selects the second-to-last member.
                    if (no < 0)
                    {
                        no *= -1;
                        goto case MemberNavigateTypes.LevelMemberToEndByOffset;
                    }
                    goto case MemberNavigateTypes.LevelMemberByOffset;

                case MemberNavigateTypes.LevelMemberByOffset:
                    // Here itemUN names a level; the one-based offset is made zero-based with no -
                    // 1, and the first returned member, if any, is used.
                    member = DataEngine.GetLevelMembers(conn, itemUN, no - 1, 1).FirstOrDefault();
                    break;
                case MemberNavigateTypes.LevelMemberToEndByOffset:
                    List<Dictionary<string, string>> all = DataEngine.GetLevelMembers(conn, itemUN);
                    // Counts back from the end: with 12 members, an offset of 1 gives index 11 and
                    // 3 gives index 9; an offset above 12 leaves member null.
                    member = (all.Count - no > -1) ? all[all.Count - no] : null;
                    break;
                case MemberNavigateTypes.LevelRootMember:
                case MemberNavigateTypes.LevelEndMember:
                    // Root and end both take the first member of the hierarchy's level 0.
                    member = DataEngine.GetLevelMembers(conn, hierarchy, 0).FirstOrDefault();
                    break;
                case MemberNavigateTypes.LeadParentMember:
                case MemberNavigateTypes.LagParentMember:
                    // Finds the item within its own level and steps no places forward or back;
                    // with the item at position 4 and an offset of 2, lead gives 6 and lag gives
                    // 2, and a step past either end leaves member null.
                    string level = DataEngine.GetMemberProp(conn, itemUN, "LEVEL_UNIQUE_NAME");
                    List<Dictionary<string, string>> levelMembers = DataEngine.GetLevelMembers(conn, level);
                    for (int i = 0; i < levelMembers.Count; i++)
                    {
                        if (levelMembers[i]["MEMBER_UNIQUE_NAME"] == itemUN)
                        {
                            if (navigation == MemberNavigateTypes.LeadParentMember && i + no < levelMembers.Count)
                                member = levelMembers[i + no];
                            else if (navigation == MemberNavigateTypes.LagParentMember && i - no > -1)
                                member = levelMembers[i - no];
                        }
                    }
                    break;
                case MemberNavigateTypes.HierarchyCurrentMember:
                case MemberNavigateTypes.PreviousSiblingMember:
                case MemberNavigateTypes.NextSiblingMember:
                    // The default member resolves to itself. Any other item is replaced by level
                    // 1's unique name and handled as a level position: current and previous count
                    // from the start, next counts from the end.
                    if (itemUN == DataEngine.GetHierProp(conn, hierarchy, "DEFAULT_MEMBER"))
                        member = DataEngine.GetMemberProps(conn, itemUN);
                    else
                    {
                        itemUN = DataEngine.GetLevelProp(conn, hierarchy, 1, "LEVEL_UNIQUE_NAME");
                        if (navigation == MemberNavigateTypes.HierarchyCurrentMember)
                        {
                            goto case MemberNavigateTypes.LeadLevelMember;
                        }
                        else if (navigation == MemberNavigateTypes.PreviousSiblingMember)
                        {
                            goto case MemberNavigateTypes.LevelMemberByOffset;
                        }
                        else if (navigation == MemberNavigateTypes.NextSiblingMember)
                        {
                            goto case MemberNavigateTypes.LevelMemberToEndByOffset;
                        }
                    }
                    break;
                case MemberNavigateTypes.OpeningPeriod:
                case MemberNavigateTypes.ClosingPeriod:
                case MemberNavigateTypes.LeadPeriod:
                case MemberNavigateTypes.LagPeriod:
                case MemberNavigateTypes.Next:
                case MemberNavigateTypes.Previous:
                case MemberNavigateTypes.ParallelPeriod:
                    // These types resolve only for the hierarchy's default member, through the
                    // same level-1 redirection; for any other item member stays null and the call
                    // ends in the exception below.
                    if (itemUN == DataEngine.GetHierProp(conn, hierarchy, "DEFAULT_MEMBER"))
                    {
                        itemUN = DataEngine.GetLevelProp(conn, hierarchy, 1, "LEVEL_UNIQUE_NAME");
                        if (navigation == MemberNavigateTypes.OpeningPeriod)
                        {
                            goto case MemberNavigateTypes.LeadLevelMember;
                        }
                        else if (navigation == MemberNavigateTypes.ClosingPeriod)
                        {
                            goto case MemberNavigateTypes.LevelMemberByOffset;
                        }
                        else if (navigation == MemberNavigateTypes.LeadPeriod)
                        {
                            goto case MemberNavigateTypes.LevelMemberToEndByOffset;
                        }
                        else if (navigation == MemberNavigateTypes.LagPeriod)
                        {
                            goto case MemberNavigateTypes.LevelMemberByOffset;
                        }
                        else if (navigation == MemberNavigateTypes.Next)
                        {
                            goto case MemberNavigateTypes.LevelMemberToEndByOffset;
                        }
                        else if (navigation == MemberNavigateTypes.Previous)
                        {
                            goto case MemberNavigateTypes.LevelMemberByOffset;
                        }
                        else if (navigation == MemberNavigateTypes.ParallelPeriod)
                        {
                            goto case MemberNavigateTypes.LevelMemberToEndByOffset;
                        }
                    }
                    break;
                case MemberNavigateTypes.ClosingMember:
                    {
                        // Returns the properties of the hierarchy's default member.
                        string levelUN = DataEngine.GetHierProp(conn, hierarchy, "DEFAULT_MEMBER");
                        member = DataEngine.GetMemberProps(conn, levelUN);
                        break;
                    }
            }

            if (member == null)
                throw new Data.Access.MetadataException("Invalid Shift.");

            // LEVEL_NUMBER is parsed with the invariant culture so the result does not depend on
            // the current locale.
            return new Data.MemberInfo(member["MEMBER_UNIQUE_NAME"], member["MEMBER_CAPTION"],
                int.Parse(member["LEVEL_NUMBER"], CultureInfo.InvariantCulture), default(MemberDisplayInfo), null);
        }
    }
}
