/*
 * A column allocator that groups columns by table reachability. For every model table it
 * precomputes the set of tables reached by following active relationships from the foreign-key
 * side to the primary-key side, or in either direction for one-to-one relationships. A column
 * joins the first select group whose table reaches the column's table. Failing that, TryFindTable
 * picks a group and the smallest table that reaches all of that group's tables plus the column's
 * table, and that table becomes the group's table name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Logging;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    internal class SummarizeAcrossTablesBase : ColumnAllocator
    {
        /// <summary>
        /// Each table maps to itself plus every table reachable from it.
        /// </summary>
        protected Dictionary<string, HashSet<string>> _summarisableTables;
        protected List<Dictionary<string, string>> _rels;

        /// <summary>
        /// Sorted by set size, smallest first, so the first superset found is the smallest one.
        /// </summary>
        private List<KeyValuePair<string, HashSet<string>>> _summarisablesByComplexity;

        internal SummarizeAcrossTablesBase(Query qry)
            : base(qry)
        {
            var tables = _qry.DataEngine.GetTables(_qry.Connection, false);
            _rels = _qry.DataEngine.GetRelationships(_qry.Connection);

            _summarisableTables = new Dictionary<string, HashSet<string>>();

            foreach (var table in tables)
            {
                string tblName = table["XL3_TABLE_NAME"];
                var summarisable = new HashSet<string>();
                summarisable.Add(tblName);
                AddTables(summarisable, tblName);
                _summarisableTables.Add(tblName, summarisable);
            }

            _summarisablesByComplexity = _summarisableTables.OrderBy(s => s.Value.Count).ToList();
        }

        internal override bool TryGetQueryColumns(List<QueryColumnCollection> select, MemberColumn tcol, out QueryColumnCollection summary)
        {
            if (select.Count == 0)
            {
                summary = null;
                return false;
            }

            int expandAt;
            string expandTable;

            // Is this table related to one one of the columns?
            foreach (var selCol in select)
            {
                // TableName may already be a widened table set by an earlier call.
                if (_summarisableTables[selCol.TableName].Contains(tcol.TableName))
                {
                    summary = selCol;
                    return true;
                }
            }

            if (TryFindTable(select, tcol, out expandAt, out expandTable))
            {
                summary = select[expandAt];
                // The group is renamed to the wider table, so later columns are tested against
                // that table's reachable set.
                summary.TableName = expandTable;

                return true;
            }

            summary = null;
            return false;
        }

        protected virtual bool TryFindTable(List<QueryColumnCollection> select, MemberColumn tcol, out int expandAt, out string expandTable)
        {
            return TryFindExpandTable(select, tcol, out expandAt, out expandTable);
        }

        protected bool TryFindExpandTable(List<QueryColumnCollection> select, MemberColumn tcol, out int expandAt, out string expandTable)
        {
            // Picks the group needing the smallest covering table; the strict comparison keeps the
            // earlier group on ties, so sizes 4, 3 and 3 choose the group at index 1.
            int expandSize = int.MaxValue;
            expandAt = -1;
            expandTable = null;

            for (int selColI = 0; selColI < select.Count; selColI++)
            {
                var selCol = select[selColI];

                HashSet<string> reqd = new HashSet<string>(selCol.Select(s => s.ReportColumn.TableName));
                reqd.Add(tcol.TableName);

                var expTable = _summarisablesByComplexity.FirstOrDefault(kvp => kvp.Value.IsSupersetOf(reqd));

                // A default KeyValuePair has a null Key, which is what comes back when no table
                // covers the group.
                if (expTable.Key != null && expTable.Value.Count < expandSize)
                {
                    expandAt = selColI;
                    expandSize = expTable.Value.Count;
                    expandTable = expTable.Key;
                }
            }

            return (expandTable != null);
        }

        internal override void ColumnAdded(List<QueryColumnCollection> select, bool canSumm)
        {
        }

        /// <summary>
        /// A depth-first walk; Add returns false for a table already in the set, so cycles end.
        /// </summary>
        private void AddTables(HashSet<string> set, string toTable)
        {
            foreach (var rel in _rels)
            {
                string fromTable;

                if (IsActiveAndCanFollow(rel, toTable, out fromTable) && set.Add(fromTable))
                {
                    AddTables(set, fromTable);
                }
            }
        }

        private bool IsActiveAndCanFollow(Dictionary<string, string> relationship, string toTable, out string fromTable)
        {
            if (!AccessorBase.SchemaStringToBool(relationship["XL3_IS_ACTIVE"]))
            {
                fromTable = null;
                return false;
            }

            return CanFollow(relationship, toTable, out fromTable);
        }

        /// <summary>
        /// For a relationship with its foreign key on A and its primary key on B, A can reach B,
        /// while B can reach A only when the relationship is one-to-one.
        /// </summary>
        private bool CanFollow(Dictionary<string, string> relationship, string toTable, out string fromTable)
        {
            if (relationship["XL3_FK_TABLE"] == toTable)
            {
                fromTable = relationship["XL3_PK_TABLE"];
                return true;
            }

            if (relationship["XL3_PK_TABLE"] == toTable && AccessorBase.SchemaStringToBool(relationship["XL3_IS_1-1"]))
            {
                fromTable = relationship["XL3_FK_TABLE"];
                return true;
            }

            fromTable = null;
            return false;
        }
    }
}
