/*
 * Adapts the common two-pass optimiser to Qlik connections, which group lookups by the levels of
 * their members. Lookup queries are kept in a private list that Queries appends to the base
 * queries. GetLookupQuery reuses a matching query from that list or creates a level-based one.
 * QueriesMatch compares levels only when a hierarchy other than measures or an attribute hierarchy
 * is involved. Members carrying a Qlik dimension cell type are dropped from lookup arguments, and
 * static helpers find a column or measure by name across every table.
 */
namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Qlik
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using TalmeVio.Collections;
    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.SpreadsheetFunctions.Queries;
    using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common;

    public class TwoPassQueryOptimiser : TupleSetQueries.Common.TwoPassQueryOptimiser
    {
        /// <summary>
        /// Only Reset creates this list, so Reset must have run before lookups are registered.
        /// </summary>
        private List<LookupQuery> _lookups;

        public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc)
            : base(wb, de, ssc)
        { }

        public override void Reset()
        {
            // Base state is cleared first, then a new empty list replaces the old one, dropping
            // every earlier lookup.
            base.Reset();

            _lookups = new List<LookupQuery>();
        }
        public override IEnumerable<LookupQuery> Queries
        {
            get
            {
                // Base queries come first, followed by those created here.
                return base.Queries.Concat(_lookups);
            }
        }
        public override MemberInfo GetMemberNavigate(Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple)
        {
            throw new NotImplementedException();
        }
        protected override void UpdateLookupArguments(int ConnectionID, ref string[] Hierarchies, ref string[] Members)
        {
            var conn = Workbook.Connections[ConnectionID];

            // Collects the indexes of members that have the XL3_QLIK_DIMCELLTYPE property;
            // Hierarchies and Members must line up by index.
            var hierIdxSet = Members
                .Select((un, idx) => (dimCellType: DataEngine.GetMemberProp(conn, un, "XL3_QLIK_DIMCELLTYPE"), idx))
                .Where(pair => pair.dimCellType != null)
                .Select(pair => pair.idx)
                .ToHashSet();

            // With nothing to drop, both arrays are left untouched.
            if (hierIdxSet.Count == 0)
            {
                return;
            }

            // Each flagged index removes one pair: with Members [a, b, c] where only b is flagged,
            // both arrays shrink to the pairs for a and c, in order.
            var fixedHiers = new string[Hierarchies.Length - hierIdxSet.Count];
            var fixedMems = new string[Members.Length - hierIdxSet.Count];
            var idx = 0;
            for (var i = 0; i < Hierarchies.Length; ++i)
            {
                if (!hierIdxSet.Contains(i))
                {
                    fixedHiers[idx] = Hierarchies[i];
                    fixedMems[idx] = Members[i];
                    ++idx;
                }
            }

            Hierarchies = fixedHiers;
            Members = fixedMems;
        }
        string[] GetTupleLevels(int ConnectionID, string[] MemberUNs)
        {
            var de = DataEngine;
            var conn = Connections[ConnectionID];
            // Returns one level unique name per member, in the same order.
            return MemberUNs.Select(mem =>
            {
                try
                {
                    return de.GetMemberProp(conn, mem, "LEVEL_UNIQUE_NAME");
                }
                catch (Data.Access.MetadataException)
                {
                    // A member with no metadata is accepted only if it is a with-member on the
                    // measures hierarchy, and it then maps to level 0 of that hierarchy. Any other
                    // member rethrows.
                    var withMems = GetWithMembers(conn);
                    if (withMems != null)
                    {
                        var measures = de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                        if (withMems.TryGetValue(measures, out var hierMems) && hierMems.Any(w => w.UniqueName == mem))
                        {
                            return de.GetLevelProp(conn, measures, 0, "LEVEL_UNIQUE_NAME");
                        }
                    }

                    throw;
                }
            })
                .ToArray();
        }
        protected override LookupQuery GetLookupQuery(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] MemberUNs, List<string> mdxmems)
        {
            // The search and the add both run under the lock, so the list is never read while
            // another thread adds to it, and two threads cannot add the same query.
            LookupQuery query;
            lock (_lookups)
            {
                if (!TryGetQuery(ConnectionID, Hierarchies, MemberUNs, _lookups, out query))
                {
                    // New queries record the members' levels, which QueriesMatch later compares.
                    query = CreateLookupQuery(caller, ConnectionID, Hierarchies, MemberUNs);
                    _lookups.Add(query);
                }
            }
            return query;
        }
        protected override bool QueriesMatch(LookupQuery q, int ConnectionID, string[] Hierarchies, string[] Members, ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMems)
        {
            if (!base.QueriesMatch(q, ConnectionID, Hierarchies, Members, withMems))
            {
                return false;
            }

            // Only level-based queries get the extra level check; other query kinds match on the
            // base rules alone.
            if (q is LookupQueryByLevelWithMembersOnWhere lbl)
            {
                var de = DataEngine;
                var conn = Connections[ConnectionID];
                var measures = de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                // Measures + attributes means we don't care about levels
                if (!Hierarchies.All(hier => hier == measures || de.GetHierOrigin(conn, hier).IsAttributeHierarchy))
                {
                    // This is the only place levels are looked up during matching.
                    var levels = GetTupleLevels(ConnectionID, Members);
                    if (!IList.Equals(lbl.Levels, levels))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        protected override LookupQuery CreateLookupQuery(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] MemberUNs)
        {
            var levels = GetTupleLevels(ConnectionID, MemberUNs);
            // The query records hierarchies and levels, not the member names.
            return new LookupQueryByLevelWithMembersOnWhere(ConnectionID, Hierarchies, levels);
        }
        protected override Dictionary<string, string> GetColumnFromName(Connection conn, string colName) =>
            GetColumnFromName(DataEngine, conn, colName);
        internal static Dictionary<string, string> GetColumnFromName(DataEngine de, Connection conn, string colName) =>
            GetColumnFromName(de, conn, colName, tblName => de.GetTableColumns(conn, tblName, true));
        internal static Dictionary<string, string> GetMeasureFromName(DataEngine de, Connection conn, string colName) =>
            GetColumnFromName(de, conn, colName, tblName => de.GetTableMeasures(conn, tblName, true));
        static Dictionary<string, string> GetColumnFromName(DataEngine de, Connection conn, string colName, Func<string, List<Dictionary<string, string>>> getColumns)
        {
            // Every column of every table is gathered in table order, or every measure when called
            // through GetMeasureFromName.
            var cols = de.GetTables(conn, true)
                .SelectMany(tbl => getColumns(tbl["XL3_TABLE_NAME"]), (tbl, col) => col)
                .ToArray();

            // Matching is case-insensitive and tries query name, then column name, then caption,
            // taking the first hit at each stage. So "sales" matches a column named "Sales" only
            // when no entry's query name equals it.
            var col = cols.FirstOrDefault(c => string.Equals(colName, c["XL3_TABLE_AND_COLUMN_QUERY_NAME"], StringComparison.OrdinalIgnoreCase)) ??
                      cols.FirstOrDefault(c => string.Equals(colName, c["XL3_COLUMN_NAME"], StringComparison.OrdinalIgnoreCase)) ??
                      cols.FirstOrDefault(c => string.Equals(colName, c["XL3_COLUMN_CAPTION"], StringComparison.OrdinalIgnoreCase));
            if (col is null)
            {
                // This MetadataException is what lets the tabular executor fall back to DAX colon
                // measures.
                throw new Data.Access.MetadataException($"Could not find column {colName}");
            }

            return col;
        }
    }
}
