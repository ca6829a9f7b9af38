/*
 * Resolves a member-navigation request into a MemberInfo, using level and hierarchy metadata from
 * the data engine. The request is a navigate type, an optional offset and a starting member.
 * GetMemberNavigate maps the navigate type to an enum and picks a target by position in a level's
 * member list. It uses three helpers: GetMemberBelow counts forward from the start of a level,
 * GetMemberAbove counts back from its end, and GetShiftedMember chooses between them by the sign
 * of the offset. Any path that yields no member ends in a MetadataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions;
using NavTP = TalmeVio.SpreadsheetFunctions.TwoPassQueryOptimiser;

namespace TalmeVio.SpreadsheetFunctions.PivotTable
{
	public class TwoPassQueryOptimiser : Common.TwoPassQueryOptimiser
	{
		public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc) : base(wb, de, ssc)
		{ }

		public override Data.MemberInfo GetMemberNavigate(Data.Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple)
		{
			// A missing or zero offset becomes 1, so Next with no offset moves one member on. A
			// negative offset is kept as it is, and only GetShiftedMember handles that sign.
			if (!offset.HasValue || offset == 0)
				offset = 1;


			NavTP.MemberNavigateTypes navigateEnum = NavTP.GetMemberNavigateType(navigateType);

			Dictionary<string, string> navigateTo = null;

			switch (navigateEnum)
			{
				case NavTP.MemberNavigateTypes.Down:
					navigateTo = GetShiftedMember(conn, itemUN, offset.Value);
					break;
				case NavTP.MemberNavigateTypes.DownInHierarchy:
					navigateTo = GetMemberBelow(conn, itemUN, offset.Value);
					break;
				case NavTP.MemberNavigateTypes.Up:
					navigateTo = GetMemberAbove(conn, itemUN, offset.Value);
					break;
				case NavTP.MemberNavigateTypes.FirstInLevel:
				case NavTP.MemberNavigateTypes.FirstInHierarchy:
					// Both cases take the first member of level 0 of the hierarchy. If that level
					// is empty the result is null, which leads to the exception below.
					navigateTo = this.DataEngine.GetLevelMembers(conn, hierarchy, 0).FirstOrDefault();
					break;
				case NavTP.MemberNavigateTypes.Next:
				case NavTP.MemberNavigateTypes.Previous:
					var memberLevel = this.DataEngine.GetMemberProp(conn, itemUN, "LEVEL_UNIQUE_NAME");
					var members = this.DataEngine.GetLevelMembers(conn, memberLevel);
					// Scans the starting member's own level for its position; the target index
					// must stay within 0..Count-1. For example, with 5 members and a match at
					// index 3, Next with offset 2 gives index 5, so navigateTo stays null.
					for (int i = 0; i < members.Count; i++)
					{
						if (members[i]["MEMBER_UNIQUE_NAME"] == itemUN)
						{
							if (navigateEnum == NavTP.MemberNavigateTypes.Next
								&& i + offset.Value < members.Count)
								navigateTo = members[i + offset.Value];
							else if (navigateEnum == NavTP.MemberNavigateTypes.Previous
								&& i - offset.Value > -1)
								navigateTo = members[i - offset.Value];
						}
					}
					break;
				case NavTP.MemberNavigateTypes.Parent:
				case NavTP.MemberNavigateTypes.ParentInHierarchy:
				case NavTP.MemberNavigateTypes.ParentInHierarchyOneLevel:
					// At the hierarchy's default member, every parent-style navigation returns
					// that member itself.
					if (itemUN == this.DataEngine.GetHierProp(conn, hierarchy, "DEFAULT_MEMBER"))
						navigateTo = this.DataEngine.GetMemberProps(conn, itemUN);
					else
					{
						// Otherwise itemUN is replaced by the unique name of level 1 of the
						// hierarchy, so the helpers below pick a member by position in that level
						// and not relative to the original member.
						itemUN = this.DataEngine.GetLevelProp(conn, hierarchy, 1, "LEVEL_UNIQUE_NAME");
						switch (navigateEnum)
						{
							case NavTP.MemberNavigateTypes.Parent:
								navigateTo = GetShiftedMember(conn, itemUN, offset.Value);
								break;
							case NavTP.MemberNavigateTypes.ParentInHierarchy:
								navigateTo = GetMemberBelow(conn, itemUN, offset.Value);
								break;
							case NavTP.MemberNavigateTypes.ParentInHierarchyOneLevel:
								navigateTo = GetMemberAbove(conn, itemUN, offset.Value);
								break;
						}
					}
					break;
				case NavTP.MemberNavigateTypes.Child:
				case NavTP.MemberNavigateTypes.ChildInHierarchy:
				case NavTP.MemberNavigateTypes.ChildInHierarchyOneLevel:
				case NavTP.MemberNavigateTypes.ChildInHierarchyFirst:
				case NavTP.MemberNavigateTypes.UpInHierarchy:
				case NavTP.MemberNavigateTypes.NextInHierarchy:
				case NavTP.MemberNavigateTypes.PreviousInHierarchy:
					// These types resolve only from the default member; from any other member
					// navigateTo stays null and the method throws.
					if (itemUN == this.DataEngine.GetHierProp(conn, hierarchy, "DEFAULT_MEMBER"))
					{
						itemUN = this.DataEngine.GetLevelProp(conn, hierarchy, 1, "LEVEL_UNIQUE_NAME");
						switch (navigateEnum)
						{
							case NavTP.MemberNavigateTypes.Child:
								navigateTo = GetShiftedMember(conn, itemUN, offset.Value);
								break;
							case NavTP.MemberNavigateTypes.ChildInHierarchy:
							case NavTP.MemberNavigateTypes.ChildInHierarchyFirst:
							case NavTP.MemberNavigateTypes.NextInHierarchy:
								navigateTo = GetMemberBelow(conn, itemUN, offset.Value);
								break;
							case NavTP.MemberNavigateTypes.ChildInHierarchyOneLevel:
							case NavTP.MemberNavigateTypes.UpInHierarchy:
							case NavTP.MemberNavigateTypes.PreviousInHierarchy:
								navigateTo = GetMemberAbove(conn, itemUN, offset.Value);
								break;
						}
					}
					break;
				case NavTP.MemberNavigateTypes.DefaultMember:
					var defMem = this.DataEngine.GetHierProp(conn, hierarchy, "DEFAULT_MEMBER");

					navigateTo = this.DataEngine.GetMemberProps(conn, defMem);
					break;

			}

			// A null here covers enum values with no case above as well as positions that fall
			// outside a level.
			if (navigateTo == null)
				throw new MetadataException("Invalid Shift.");

			// LEVEL_NUMBER is parsed with the invariant culture, so a value that is not an integer
			// raises a FormatException.
			return new Data.MemberInfo(navigateTo["MEMBER_UNIQUE_NAME"], navigateTo["MEMBER_CAPTION"], int.Parse(navigateTo["LEVEL_NUMBER"], System.Globalization.CultureInfo.InvariantCulture));
		}

		Dictionary<string, string> GetShiftedMember(Data.Connection conn, string levelUN, int offset)
		{
			// A negative offset counts from the end of the level: -2 becomes GetMemberAbove with
			// 2, which is the second-last member.
			if (offset < 0)
				return GetMemberAbove(conn, levelUN, offset * -1);

			return GetMemberBelow(conn, levelUN, offset);
		}

		Dictionary<string, string> GetMemberBelow(Data.Connection conn, string levelUN, int offset)
		{
			// Asks for one member starting at zero-based position offset-1, so offset 1 gives the
			// first member of the level; a level shorter than the offset yields null.
			return this.DataEngine.GetLevelMembers(conn, levelUN, offset - 1, 1).FirstOrDefault();
		}

		Dictionary<string, string> GetMemberAbove(Data.Connection conn, string levelUN, int offset)
		{
			var levels = this.DataEngine.GetLevelMembers(conn, levelUN);
			// Counts back from the end: with 5 members, offset 1 gives index 4 (the last member)
			// and offset 5 gives index 0. An offset larger than the count returns null.
			return levels.Count - offset > -1 ? levels[levels.Count - offset] : null;
		}
	}
}
