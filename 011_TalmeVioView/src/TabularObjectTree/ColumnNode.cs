/*
 * Tree node for one model column, built either from a metadata row or from table and column names,
 * whose children are the column's members as leaf member nodes. GetChildren is an iterator, so the
 * data engine is queried again each time its sequence is enumerated.
 */
using System.Collections.Generic;

using TalmeVio.Data;

namespace TalmeVio.View.TabularObjectTree
{
    /// <summary>
    /// A tree node that holds a column
    /// </summary>
    public class ColumnNode : Node
    {
        public ColumnNode(Dictionary<string, string> md)
            : this(md["XL3_TABLE_NAME"], md["XL3_COLUMN_NAME"])
        {
        }

        public ColumnNode(string tbl, string col)
            : base(true)
        {
            Table = tbl;
            Column = col;
        }

        public string Table { get; private set; }
        public string Column { get; private set; }

        /// <summary>
        /// Gets and returns child nodes
        /// </summary>
        public IEnumerable<MemberNode> GetChildren(DataEngine de, Connection conn)
        {
            List<object> members = de.GetColumnMembers(conn, Table, Column);
            foreach (object d in members)
            {
                yield return new MemberNode(Table, null, null, d, false);
            }
        }
    }
}
