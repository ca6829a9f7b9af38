/*
 * Tree node for one level of a table hierarchy, whose children are the members of a level chosen
 * by number. GetChildren is an iterator, so its metadata queries run only when enumeration starts,
 * and again on each new enumeration.
 */
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.View.TabularObjectTree
{
    public class LevelNode : Node
    {
        public LevelNode(Dictionary<string, string> md)
            : this(md["XL3_TABLEHIERLVL_TABLENAME"], md["XL3_TABLEHIERLVL_HIERNAME"], md["XL3_TABLEHIERLVL_NAME"])
        {
        }

        public LevelNode(string tbl, string hier, string lvl)
            : base(true)
        {
            Table = tbl;
            Hierarchy = hier;
            Level = lvl;
        }

        public string Table { get; private set; }
        public string Hierarchy { get; private set; }
        public string Level { get; private set; }

        public IEnumerable<MemberNode> GetChildren(DataEngine de, Connection conn)
        {
            // The current level's number is used as a position in the levels sorted by number. For
            // example, number 1 in a hierarchy of three levels picks the second level, whose
            // members get hasChildren true because it is not the last. A number at or past the
            // level count yields no children, and a non-numeric number makes int.Parse throw.
            var cur = int.Parse(de.GetTableHierarchyLevelProp(conn, Table, Hierarchy, Level, "XL3_TABLEHIERLVL_NUMBER"));
            var lvls = de.GetTableHierarchyLevels(conn, Table, Hierarchy).OrderBy(lvl => int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"])).ToList();
            if (cur >= lvls.Count)
            {
                yield break;
            }

            var level = lvls[cur];
            bool hasChildren = cur < lvls.Count - 1;

            var col = level["XL3_TABLEHIERLVL_COLUMN"];
            List<object> members = de.GetColumnMembers(conn, Table, col);
            foreach (object d in members)
            {
                yield return new MemberNode(Table, Hierarchy, level["XL3_TABLEHIERLVL_NAME"], d, hasChildren);
            }
        }
    }
}
