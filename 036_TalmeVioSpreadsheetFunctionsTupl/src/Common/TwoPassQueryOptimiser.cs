/*
 * Resolves spreadsheet member references against a data connection. The GetMemberSet overloads
 * describe a whole level, a member's descendants at a level, or given selections as "XML:" plus
 * the hierarchy, ":=" and the selections' XML. GetMemberNavigate moves from a member by a
 * navigation type and an offset, reading member, level and child lists through the DataEngine. It
 * returns the reached member's unique name, caption and level number, or throws when no member is
 * reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using MemberNavigateTypes = TalmeVio.SpreadsheetFunctions.TwoPassQueryOptimiser.MemberNavigateTypes;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common
{
	public abstract class TwoPassQueryOptimiser : SpreadsheetFunctions.TwoPassQueryOptimiser
	{
		public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc) : base(wb, de, ssc) { }

		/// <summary>
		/// Gets an XML pointer to a full set of members.
		/// </summary>
		public override string GetMemberSet(int ConnectionID, string level)
		{
			var conn = Workbook.Connections[ConnectionID];
			var lvl = DataEngine.InitLevel(conn, level);
			string hier = DataEngine.GetLevelProp(conn, lvl.UniqueName, "HIERARCHY_UNIQUE_NAME");
			var selections = new MemberSelectionCollection("selections");
			selections.Add(new MemberSelection(lvl));
			return XmlColon(hier, selections);
		}

		/// <summary>
		/// Gets an XML pointer to a set of members descending from a member in a set.
		/// </summary>
		public override string GetMemberSet(int ConnectionID, string member, string descLevel)
		{
			var conn = Workbook.Connections[ConnectionID];
			var mem = DataEngine.InitMember(conn, member);
			string hier = DataEngine.GetLevelProp(conn, descLevel, "HIERARCHY_UNIQUE_NAME");
			int lvlNo = Int32.Parse(DataEngine.GetLevelProp(conn, descLevel, "LEVEL_NUMBER"));
			var selections = new MemberSelectionCollection("selections");
			// DescendantsAt takes the level number read just above, so the set holds the member's
			// descendants on descLevel.
			selections.Add(new MemberSelection(mem, MemberSelectionType.DescendantsAt, lvlNo));
			return XmlColon(hier, selections);
		}

		/// <summary>
		/// Gets an XML pointer to a member set relating to the given selections.
		/// </summary>
		public override string GetMemberSet(int ConnectionID, string hierarchy, MemberSelectionCollection selections)
		{
			return XmlColon(hierarchy, selections);
		}

		private string XmlColon(string hierarchy, MemberSelectionCollection selections)
		{
			return "XML:" + hierarchy + ":=" + selections.Xml;
		}
	}

	static class TwoPassQueryOptimiserExtensions
	{
		public static MemberInfo GetMemberNavigate(this TwoPassQueryOptimiser optimiser, DataEngine de, Connection conn, string hierarchy, string itemUN,
			string navigateType, int? offset, string[] tuple)
		{
			// A missing or zero offset means 1, so every case moves at least one step or uses the
			// first position.
			int shiftAmount = offset ?? 1;
			if (shiftAmount == 0)
			{
				shiftAmount = 1;
			}

			MemberNavigateTypes nvType = TwoPassQueryOptimiser.GetMemberNavigateType(navigateType);

			Dictionary<string, string> props = null;

			switch (nvType)
			{
				case MemberNavigateTypes.MemberFromStart:
					// A negative offset counts from the end instead: -2 becomes MemberFromEnd with
					// 2, which gives the second-to-last member.
					if (shiftAmount < 0)
					{
						shiftAmount *= -1;
						goto case MemberNavigateTypes.MemberFromEnd;
					}

					goto case MemberNavigateTypes.MemberFromStartAllowNegative;

				case MemberNavigateTypes.MemberFromStartAllowNegative:
					// Offsets are 1-based: offset 3 asks for one member starting at index 2.
					props = de.GetLevelMembers(conn, itemUN, shiftAmount - 1, 1).FirstOrDefault();
					break;

				case MemberNavigateTypes.MemberFromEnd:
					var currMembers = de.GetLevelMembers(conn, itemUN);
					// Offset 1 gives the last member; an offset larger than the member count
					// leaves props null, which leads to the exception below.
					props = currMembers.Count - shiftAmount > -1 ? currMembers[currMembers.Count - shiftAmount] : null;
					break;

				case MemberNavigateTypes.Parent:
					props = de.GetMemberProps(conn, itemUN);

					// Walks up offset times and stops at the root when no parent is left; offset 2
					// gives the grandparent.
					for (int i = 0; i < shiftAmount; i++)
					{
						string parent = props["PARENT_UNIQUE_NAME"];

						if (parent == null)
						{
							break;
						}

						props = de.GetMemberProps(conn, parent);
					}

					break;

				case MemberNavigateTypes.ParentAtLevel:
					props = de.GetMemberProps(conn, itemUN);

					// Climbs until the level number equals offset - 1, so offset 1 targets level
					// 0; if that level is never met, the top ancestor is returned.
					while (Int32.Parse(props["LEVEL_NUMBER"], System.Globalization.CultureInfo.InvariantCulture) != shiftAmount - 1)
					{
						string parent = props["PARENT_UNIQUE_NAME"];

						if (parent == null)
						{
							break;
						}

						props = de.GetMemberProps(conn, parent);
					}

					break;

				case MemberNavigateTypes.Next:
				case MemberNavigateTypes.Previous:
					string levUN = de.GetMemberProp(conn, itemUN, "LEVEL_UNIQUE_NAME");
					var levMems = de.GetLevelMembers(conn, levUN);
					int itemIdx = levMems.FindIndex(m => m["MEMBER_UNIQUE_NAME"] == itemUN);

					if (itemIdx != -1)
					{
						int shiftedIdx;

						if (nvType == MemberNavigateTypes.Next)
						{
							// Moves within the whole level, not only among siblings, and clamps at
							// the ends: index 5 of 8 with Next and offset 4 gives index 7.
							shiftedIdx = itemIdx + shiftAmount < levMems.Count ? itemIdx + shiftAmount : levMems.Count - 1;
						}
						else
						{
							shiftedIdx = itemIdx - shiftAmount > -1 ? itemIdx - shiftAmount : 0;
						}

						props = levMems[shiftedIdx];
					}

					break;

				case MemberNavigateTypes.MemberSiblingNext:
				case MemberNavigateTypes.MemberSiblingPrevious:
				case MemberNavigateTypes.MemberSkipSiblings:
					levUN = de.GetMemberProp(conn, itemUN, "LEVEL_UNIQUE_NAME");
					levMems = de.GetLevelMembers(conn, levUN);
					itemIdx = levMems.FindIndex(m => m["MEMBER_UNIQUE_NAME"] == itemUN);

					if (itemIdx != -1)
					{
						if (nvType == MemberNavigateTypes.MemberSiblingPrevious)
						{
							shiftAmount *= -1;
						}

						string parUN = levMems[itemIdx]["PARENT_UNIQUE_NAME"];
						int sign = Math.Sign(shiftAmount);
						int inc = -sign;
						// The scan runs against the direction of travel to the edge of the sibling
						// run, so the offset counts from the first sibling (or from the last for
						// previous), not from the item. For example, with siblings at 4..7, item 5
						// and next offset 2, the scan stops at 3 and steps back to 4; one more
						// step then gives 5.
						int siblbingIdx = itemIdx + inc;

						while (siblbingIdx >= 0 && siblbingIdx != levMems.Count && levMems[siblbingIdx]["PARENT_UNIQUE_NAME"] == parUN)
						{
							siblbingIdx += inc;
						}

						siblbingIdx += sign;

						props = levMems[siblbingIdx];
						// Each further step stays inside the sibling run; going past its end or
						// the level's end returns the last sibling in that direction, so offset 6
						// on siblings 4..7 gives 7.
						int searches = Math.Abs(shiftAmount) - 1;

						for (int i = 0, index = siblbingIdx; i < searches; i++)
						{
							index += sign;

							if (index < 0 || index == levMems.Count)
							{
								props = levMems[sign == 1 ? levMems.Count - 1 : 0];
								break;
							}

							if (levMems[index]["PARENT_UNIQUE_NAME"] != parUN)
							{
								props = levMems[index - sign];
								break;
							}

							if (i == searches - 1)
							{
								props = levMems[index];
							}
						}
					}

					break;

				case MemberNavigateTypes.FirstChild:
				case MemberNavigateTypes.LastChild:
				case MemberNavigateTypes.MemberNthChild:
					if (nvType == MemberNavigateTypes.LastChild)
					{
						shiftAmount *= -1;
					}

					var children = de.GetMemberChildren(conn, itemUN);
					// LastChild negates the offset, so offset 1 picks Count - 1; the other two use
					// offset - 1, so offset 3 picks the third child.
					int index2 = shiftAmount < 0 ? children.Count + shiftAmount : shiftAmount - 1;
					index2 = index2.Clamp(0, children.Count - 1);
					props = children[index2];

					break;

				case MemberNavigateTypes.MemberFirstLeaf:
				case MemberNavigateTypes.MemberLastLeaf:
				case MemberNavigateTypes.MemberNthLeaf:
				case MemberNavigateTypes.MemberNthNestedChild:
				{
					var firstProps = de.GetMemberProps(conn, itemUN);
					var currLevel = Int32.Parse(firstProps["LEVEL_NUMBER"], System.Globalization.CultureInfo.InvariantCulture);
					int seeksNeeded;

					if (nvType == MemberNavigateTypes.MemberNthNestedChild || nvType == MemberNavigateTypes.MemberNthLeaf)
					{
						// NthNestedChild descends offset levels through first children and NthLeaf
						// through last children; the two leaf types instead treat offset - 1 as
						// the target level number.
						seeksNeeded = currLevel + shiftAmount;
						nvType = nvType == MemberNavigateTypes.MemberNthNestedChild ? MemberNavigateTypes.MemberFirstLeaf : MemberNavigateTypes.MemberLastLeaf;
					}
					else
					{
						seeksNeeded = shiftAmount - 1;
					}

					// For example, a level-1 member with MemberFirstLeaf and offset 4 targets
					// level 3, which takes two descents; a target above the member leaves props
					// null, and a childless member ends the descent early.
					int searches = seeksNeeded - currLevel;

					if (searches >= 0)
					{
						props = firstProps;

						for (int i = 0; i < searches; i++)
						{
							var children2 = de.GetMemberChildren(conn, props["MEMBER_UNIQUE_NAME"]);

							if (children2.Count == 0)
							{
								break;
							}

							props = children2[nvType == MemberNavigateTypes.MemberFirstLeaf ? 0 : children2.Count - 1];
						}
					}

					break;
				}

				case MemberNavigateTypes.DefaultMember:
					// Reads the default member from the hierarchy argument, not from itemUN.
					string defMemberUN = de.GetHierProp(conn, hierarchy, "DEFAULT_MEMBER");
					props = de.GetMemberProps(conn, defMemberUN);
					break;
			}

			// Any case that leaves props null ends here, including an item not found in its level.
			if (props == null)
			{
				throw new TalmeVio.Data.Access.MetadataException("Invalid Shift.");
			}

			return new MemberInfo(props["MEMBER_UNIQUE_NAME"], props["MEMBER_CAPTION"],
				Int32.Parse(props["LEVEL_NUMBER"], System.Globalization.CultureInfo.InvariantCulture), TalmeVio.Data.Access.MemberDisplayInfo.None, null);
		}
	}
}
