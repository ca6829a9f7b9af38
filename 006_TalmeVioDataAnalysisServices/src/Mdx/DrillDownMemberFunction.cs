using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx {
	/// <summary> Represents the DrillDownMember Function in MDX </summary>
	internal class DrillDownMemberFunction : MdxSetFunction {

		private DrilledMemberCollection m_DrilledMembers;

		internal DrillDownMemberFunction(Query query)
			: base(query)
		{
		}

		public DrilledMemberCollection DrilledMembers {
			get { return m_DrilledMembers; }
			set { m_DrilledMembers = value; }
		}

		/// <summary>
		/// If true, sort from the most drilled-down level upwards, to ensure correct DrillDown behaviour
		/// </summary>
		public bool DrillHierarchyReversed { get; set; }


		public List<string> HiddenLevels { get; set; }

		/// <summary>
		/// If true, Include_Calc_Members is skipped even if the provider supports it
		/// </summary>
		public bool ExcludeCalcMembers { get; set; }


		/// <summary>
		/// Writes the MDX to return the set.
		/// </summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			// With no drilled members the inner set is written unchanged, with no DrillDownMember
			// call.
			bool hasDrilledMembers = DrilledMembers.Count > 0;

			if (hasDrilledMembers) {

				// Hierarchize with Post, closed further down, puts children before their parents
				// when the hierarchy is shown reversed.
				if (DrillHierarchyReversed) {
					sbMdx.Append(" Hierarchize ( ");
				}

				sbMdx.Append(" DrillDownMember ( ");
			}

			InnerSet.WriteMdx(sbMdx);

			if (hasDrilledMembers) {

				sbMdx.Append(" , ");

				AddDrilledMembersClause(sbMdx);

				sbMdx.Append(" , Recursive");

				if (!ExcludeCalcMembers && m_Query.ProviderInfo.UseAddCalcMembersFlagInDrilldown) {
					sbMdx.Append(" , Include_Calc_Members");
				}

				sbMdx.Append(" ) ");

				if (DrillHierarchyReversed) {
					sbMdx.Append(" , Post ) ");
				}
			}

		}


		/// <summary> Append the clause containing the members included in the drilldown, and drill flags </summary>
		private void AddDrilledMembersClause(StringBuilder sb)
		{
			// Levels must be filled in before sorting and the hidden-level check, since both read
			// Level.
			CheckDrilledMemberLevels();

			DrilledMember[] members = DrilledMembers.ToArray();
			Array.Sort(members);

			List<Dictionary<string, string>> levels;
			bool[] hiddenLevelNumbers = GetHiddenLevelNumbers(out levels);

			sb.Append(" { ");

			string seperator = "";
			foreach (DrilledMember drilledMember in members) {

				// The simulated expansion applies only when the level directly below the member is
				// hidden.
				if (hiddenLevelNumbers != null && (drilledMember.Level + 1) < hiddenLevelNumbers.Length && hiddenLevelNumbers[drilledMember.Level + 1]) {
					// Its expending into a hidden level - we need to simulate a recursive expend.

					int nextVisibleLevel = drilledMember.Level + 1;
					int levelToExpendTo = -1;
					for (; nextVisibleLevel < hiddenLevelNumbers.Length; ++nextVisibleLevel) {
						if (!hiddenLevelNumbers[nextVisibleLevel]) {
							levelToExpendTo = nextVisibleLevel;
							break;
						}
					}

					// If no visible level exists below, this member is left out of the drill list.
					if (levelToExpendTo != -1) {
						// Descends to the level just above the first visible one, and Recursive
						// drilling then reaches the visible level. For example, a member at level
						// 1 with levels 2 and 3 hidden targets level 4, so Descendants stops at
						// level 3.
						sb.Append(seperator + drilledMember.UniqueName + ", Descendants(" + drilledMember.UniqueName + ", " + levels[levelToExpendTo - 1]["LEVEL_UNIQUE_NAME"] + ", SELF_AND_BEFORE)");
					} else {
						continue;
					}

				} else {
					// Just expend one level
					sb.Append(seperator + drilledMember.UniqueName);
				}

				seperator = ",";
			}

			sb.Append(" } ");
		}

		/// <summary> Add a level name to any drilled members that don't already have one </summary>
		private void CheckDrilledMemberLevels()
		{
			foreach (DrilledMember memberExpandedOrCollapsed in DrilledMembers) {
				if (memberExpandedOrCollapsed.Level == -1) {
					// LEVEL_NUMBER is fetched from the server only for members still marked -1,
					// and is then stored on the member.
					memberExpandedOrCollapsed.Level = Convert.ToInt32(m_Query.DataEngine.GetMemberProp(m_Query.Report.Connection, memberExpandedOrCollapsed.UniqueName, "LEVEL_NUMBER"));
				}
			}
		}

		/// <summary> Get the set of levels in the hierarchy which matches up with the levels we want to hide </summary>
		private bool[] GetHiddenLevelNumbers(out List<Dictionary<string, string>> levels)
		{
			if (HiddenLevels == null || HiddenLevels.Count == 0) {
				levels = null;
				return null;
			}

			// The hierarchy is taken from the first hidden level only, so every hidden level is
			// looked up in that hierarchy.
			var hierarchyUniqueName = m_Query.DataEngine.GetLevelProp(m_Query.Report.Connection, HiddenLevels[0], "HIERARCHY_UNIQUE_NAME");

			// Ordering by LEVEL_NUMBER makes each list index equal to the level number, which is
			// how DrilledMember.Level indexes the flags.
			levels = m_Query.DataEngine.GetHierLevels(m_Query.Report.Connection, hierarchyUniqueName).OrderBy(lvl => Int32.Parse(lvl["LEVEL_NUMBER"])).ToList();

			bool[] levelsToHide = new bool[levels.Count];
			for (int i = 0; i < levels.Count; i++) {

				var isHidden = HiddenLevels.Contains(levels[i]["LEVEL_UNIQUE_NAME"]);
				if (isHidden) {
					levelsToHide[i] = true;
				}
			}
			return levelsToHide;
		}

	}
}
