/*
 * Models one member value at one level of a table hierarchy and produces the member nodes for the
 * level below it. The level number of this node's Level is read from the data engine, and the
 * child level defaults to the next one. TryGetChildLevelAndColumn loads the hierarchy's levels in
 * numeric order, decides whether a child level exists, and picks its name and column. The column's
 * members are then fetched with the Parents dictionary and wrapped as new nodes of the same table
 * and hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.View.TabularObjectTree
{
	public class MemberNode : Node
	{
		/// <summary>
		/// Each of the three keys must be in md, or the dictionary indexer throws
		/// KeyNotFoundException before the other constructor runs.
		/// </summary>
		public MemberNode(Dictionary<string, string> md, object val, bool hasChildren) 
			: this(md["XL3_TABLEHIERLVL_TABLENAME"], md["XL3_TABLEHIERLVL_HIERNAME"], md["XL3_TABLEHIERLVL_NAME"], val, hasChildren) { }

		public MemberNode(string tbl, string hier, string level, object val, bool hasChildren)
			: base(hasChildren)
		{
			Table = tbl;
			Hierarchy = hier;
			Level = level;
			Value = val;
		}

		public string Table { get; private set; }
		public string Hierarchy { get; private set; }
		public string Level { get; private set; }
		public object Value { get; private set; }

        private void GetLevels(Data.DataEngine de, Data.Connection conn, out int thisLevel, out int childLevel, out int lowestAllowableLevel)
        {
            int thisLvlNum = int.Parse(de.GetTableHierarchyLevelProp(conn, Table, Hierarchy, Level, "XL3_TABLEHIERLVL_NUMBER"));
            // A lowestAllowableLevel of -1 tells TryGetChildLevelAndColumn to use the last level
            // of the hierarchy as the limit.
            thisLevel = thisLvlNum/*0-based*/; childLevel = thisLvlNum+1; lowestAllowableLevel = -1;
        }

        /// <summary>
        /// GetLevels runs as soon as this is called, but GetChildrenImpl is an iterator. Its level
        /// lookup and member query wait until the result is enumerated, and they run again on each
        /// enumeration.
        /// </summary>
        public IEnumerable<MemberNode> GetChildren(Data.DataEngine de, Data.Connection conn, Dictionary<string, object> Parents)
        {
            // Get level rows
            GetLevels(de, conn, out int thisLevel, out int childLevel, out int lowestAllowableLevel);
            return GetChildrenImpl(de, conn, Parents, thisLevel, childLevel, lowestAllowableLevel);
        }

        public Tuple<string /*column*/, bool /*hasChildren*/> GetChildrenInfo(Data.DataEngine de, Data.Connection conn)
        {
            // Get level rows
            GetLevels(de, conn, out int thisLevel, out int childLevel, out int lowestAllowableLevel);

            if (!TryGetChildLevelAndColumn(de, conn, thisLevel, childLevel, lowestAllowableLevel, out string nextlevelname,
                    out string nextcolname, out bool hasChildren))
            {
                return null;
            }
            return Tuple.Create(nextcolname, hasChildren);
        }

        /// <summary>
        /// This overload takes childLevel and lowestAllowableLevel from the caller, so the caller
        /// chooses which level's members come next and where expansion stops.
        /// </summary>
        public IEnumerable<MemberNode> GetChildren(Data.DataEngine de, Data.Connection conn, Dictionary<string, object> Parents, 
            int childLevel, int lowestAllowableLevel)
        {
            int thisLevel = int.Parse(de.GetTableHierarchyLevelProp(conn, Table, Hierarchy, Level, "XL3_TABLEHIERLVL_NUMBER"));
            return GetChildrenImpl(de, conn, Parents, thisLevel, childLevel, lowestAllowableLevel);
        }

        public Tuple<string /*column*/, bool /*hasChildren*/> GetChildrenInfo(Data.DataEngine de, Data.Connection conn,
            int childLevel, int lowestAllowableLevel)
        {
            int thisLevel = int.Parse(de.GetTableHierarchyLevelProp(conn, Table, Hierarchy, Level, "XL3_TABLEHIERLVL_NUMBER"));

            if (!TryGetChildLevelAndColumn(de, conn, thisLevel, childLevel, lowestAllowableLevel, out string nextlevelname,
                    out string nextcolname, out bool hasChildren))
            {
                return null;
            }
            return Tuple.Create(nextcolname, hasChildren);
        }

        private IEnumerable<MemberNode> GetChildrenImpl(Data.DataEngine de, Data.Connection conn, Dictionary<string, object> Parents, 
            int thisLevel, int childLevel, int lowestAllowableLevel)
        {
            if (!TryGetChildLevelAndColumn(de, conn, thisLevel, childLevel, lowestAllowableLevel, out string nextlevelname,
                    out string nextcolname, out bool hasChildren))
            {
                // A leaf node, or a child level past the limit, yields no members rather than
                // null, unlike GetChildrenInfo.
                yield break; // Returns an empty collection
            }

            // Now get the values for the column
            List<object> values = de.GetColumnMembers(conn, Table, nextcolname, Parents);
            foreach (var val in values)
            {
                yield return new MemberNode(Table, Hierarchy, nextlevelname, val, hasChildren);
            }
        }

        private bool TryGetChildLevelAndColumn(Data.DataEngine de, Data.Connection conn, int thisLevel, int childLevel, 
            int lowestAllowableLevel, out string nextlevel, out string nextcolumn, out bool hasChildren)
        {
            // Get their level entities ordered by numeric prop
            List<Dictionary<string, string>> md = de.GetTableHierarchyLevels(conn, Table, Hierarchy)
                .OrderBy(lvl => int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"])).ToList(); // Assume they are ok as you left this node

            // Take three levels numbered 0, 1 and 2. The limit becomes 2, so a node at level 0
            // gets child level 1 with hasChildren true. A node at level 1 gets child level 2 with
            // hasChildren false.
            if (lowestAllowableLevel == -1) lowestAllowableLevel = md.Count - 1; // Only the last level can have colname == "Name"

            // If we are at the leaf level, return nothing
            if (thisLevel == md.Count - 1 || childLevel > lowestAllowableLevel)
            {
                nextlevel = null; nextcolumn = null; hasChildren = false;
                return false;
            }

            // Indexing by childLevel assumes the sorted level numbers equal their list positions,
            // that is, they start at 0 with no gaps.
            Dictionary<string, string> nextlvlmd = md[childLevel];
            // Children on the limit level are built with HasChildren false, so they are not
            // expanded further.
            hasChildren = childLevel < lowestAllowableLevel;
            nextlevel = nextlvlmd["XL3_TABLEHIERLVL_NAME"];
            nextcolumn = nextlvlmd["XL3_TABLEHIERLVL_COLUMN"];
            return true;
        }
    }
}
