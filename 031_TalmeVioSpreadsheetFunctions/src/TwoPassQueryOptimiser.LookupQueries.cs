/*
 * Registers lookup requests during a first calculation pass and returns their results during the
 * second. Multidimensional lookups are grouped into LookupQuery objects, read-write lookups into
 * LookupRWQuery objects per measure group, and tabular lookups into LookupTabularQuery objects.
 * For server types where ConnectionHasHierarchiesAutoExistsBug returns true, multidimensional and
 * read-write queries sit in locked lists that are searched by matching each query; otherwise they
 * sit in concurrent dictionaries keyed by connection and hierarchies. Each request gets a cell ref
 * built with m_formulaCounts, and when the returned count is non-zero a lookup definition is
 * stored under the base cell ref so that several formulas in one cell can be told apart later.
 * TryGetValue reads the numeric or text result stored under that cell ref, then falls back to
 * matching queries, and last to a one-off query raised through OnLookupQueryExecutionRequired.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.SpreadsheetFunctions
{
    public abstract partial class TwoPassQueryOptimiser : SerialisableObject, IQueryOptimiser, IHierarchyNameFixer
    {
        /// <summary>
        /// Finds or creates the shared query that a lookup request joins and appends the caller's
        /// MDX with-members to it. On flagged connections one lock on m_queriesByDim covers the
        /// list search, the insert and the append, so two threads cannot add equal queries. Other
        /// connections use the m_queries dictionary, whose key leaves out the members, so every
        /// request with the same connection and hierarchy set shares one query.
        /// </summary>
        protected virtual LookupQuery GetLookupQuery(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] MemberUNs, List<string> mdxmems)
        {
            LookupQuery query;

            if (ConnectionHasHierarchiesAutoExistsBug(Connections[ConnectionID]))
            {
                lock(m_queriesByDim)
                {
                    if (!TryGetQuery(ConnectionID, Hierarchies, MemberUNs, m_queriesByDim, out query))
                    {
                        // The query is created from the first request's members, but the request
                        // itself is added later by the caller.
                        query = CreateLookupQuery(caller, ConnectionID, Hierarchies, MemberUNs);
                        m_queriesByDim.Add(query);
                    }
                    if (mdxmems != null)
                    {
                        query.MdxColonWithMembers.AddRange(mdxmems);
                    }
                }
            }
            else
            {
                // Member names are not part of this key. Requests for different members on the
                // same hierarchies land in one query.
                LookupQuery.HashKeyByID key = new LookupQuery.HashKeyByID(ConnectionID, Hierarchies);
                if (!m_queries.TryGetValue(key, out query))
                    query = m_queries.GetOrAdd(key, k => CreateLookupQuery(caller, ConnectionID, Hierarchies, MemberUNs));
                if (mdxmems != null)
                {
                    // MdxColonWithMembers is a plain List shared by every request on this query,
                    // so appends are serialised on the list itself.
                    lock (query.MdxColonWithMembers)
                    {
                        query.MdxColonWithMembers.AddRange(mdxmems);
                    }
                }
            }

            return query;
        }

        private string GenerateCellRef(int ConnectionID, string[] Hierarchies, string[] Members, FormulaCell caller)
        {
            return GenerateCellRef(ConnectionID, Hierarchies, Members, caller.Worksheet, caller.Column, caller.Row);
        }

        /// <summary>
        /// GetCellRef returns the cell ref and a formula count for the cell. Only when the count is
        /// non-zero is the connection, hierarchies and members tuple recorded under the base ref,
        /// which TryFindLookupDefinition later matches to pick the right formula in a cell that
        /// holds several.
        /// </summary>
        private string GenerateCellRef(int ConnectionID, string[] Hierarchies, string[] Members, string Sheet, int Col, int Row)
        {
            int cnt;
            string cellRef = SpreadsheetCommon.GetCellRef(Sheet, Col, Row, m_formulaCounts, out cnt);

            if (cnt != 0)
                AddLookupDefinition(cellRef, ConnectionID, Hierarchies, Members);

            return cellRef;
        }

        private string GenerateCellRef(int ConnectionID, string Measure, string[] Columns, object[] Values, FormulaCell caller)
        {
            return GenerateCellRef(ConnectionID, Measure, Columns, Values, caller.Worksheet, caller.Column, caller.Row);
        }

        /// <summary>
        /// Tabular form of the overload above: it records measure, columns and values so that
        /// TryFindTabularLookupDefinition can match on them.
        /// </summary>
        private string GenerateCellRef(int ConnectionID, string Measure, string[] Columns, object[] Values, string Sheet, int Col, int Row)
        {
            int cnt;
            string cellRef = SpreadsheetCommon.GetCellRef(Sheet, Col, Row, m_formulaCounts, out cnt);

            if (cnt != 0)
                AddTabularLookupDefinition(cellRef, ConnectionID, Measure, Columns, Values);

            return cellRef;
        }

        /// <summary>
        /// Connections for which ConnectionHasHierarchiesAutoExistsBug is true get a
        /// LookupQueryByDimension, which also holds the data engine and this optimiser. All others
        /// get a plain LookupQuery. The overloads below apply the same rule to a connection given
        /// by name or object.
        /// </summary>
        protected virtual LookupQuery CreateLookupQuery(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] MemberUNs)
        {
            Connection conn = Connections[ConnectionID];
            if ( ConnectionHasHierarchiesAutoExistsBug(conn) )
                return new LookupQueryByDimension(ConnectionID, Hierarchies, DataEngine, conn, this);
            else
                return new LookupQuery(ConnectionID, Hierarchies);
        }

        private LookupQuery CreateLookupQuery(string ConnectionName, string[] Hierarchies)
        {
            Connection conn = Connections[ConnectionName];

            if ( ConnectionHasHierarchiesAutoExistsBug(conn) )
                return new LookupQueryByDimension(conn.Id, Hierarchies, DataEngine, conn, this);
            else
                return new LookupQuery(conn.Id, Hierarchies);
        }

        private LookupQuery CreateLookupQuery(Connection Connection, string[] Hierarchies)
        {
            if ( ConnectionHasHierarchiesAutoExistsBug(Connection) )
                return new LookupQueryByDimension(Connection, Hierarchies, DataEngine, this);
            else
                return new LookupQuery(Connection, Hierarchies);
        }

        /// <summary>
        /// Read-write counterpart of CreateLookupQuery, with the query also scoped to one measure
        /// group.
        /// </summary>
        private LookupRWQuery CreateLookupRWQuery(int ConnectionID, string[] Hierarchies, string MeasureGroup)
        {
            var conn = Connections[ConnectionID];
            if (ConnectionHasHierarchiesAutoExistsBug(conn))
                return new LookupRWQueryByDimension(ConnectionID, Hierarchies, MeasureGroup, DataEngine, conn, this);
            else
                return new LookupRWQuery(ConnectionID, Hierarchies, MeasureGroup);
        }

        /// <summary>
        /// Returns false for the eight server types listed and true for every other type, including
        /// any type added later. A true result sends lookups to per-dimension query classes and to
        /// the locked list search instead of the dictionary.
        /// </summary>
        private bool ConnectionHasHierarchiesAutoExistsBug(Connection conn)
        {
            switch (DataEngine.GetServerType(conn))
            {
                case ServerTypes.PivotTable:
                case ServerTypes.ExcelCalcEngineWithAnonymousRoaming:

                case ServerTypes.PowerOlap:
                case ServerTypes.LocalCubeWithAnonymousRoaming:

                case ServerTypes.XlcMultidimensional:
                case ServerTypes.Essbase:

                case ServerTypes.FinancialObjectsFromExcel:
                case ServerTypes.TM1:
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Read-write lookups need leaf checking turned on in the workbook and a write-enabled
        /// cube; otherwise the request falls back to an ordinary AddLookup. The measure group found
        /// here keeps read-write queries apart, so cells from different measure groups are never
        /// batched together.
        /// </summary>
        public void AddLookupRW(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members)
        {
            Connection conn = Connections[ConnectionID];

            if (!Workbook.CheckLeafData || !AccessorBase.SchemaStringToBool(DataEngine.GetCubeProp(conn, "IS_WRITE_ENABLED")))
                // a simple lookup
                AddLookup(caller, ConnectionID, Hierarchies, Members);
            else
            {
                // find the measures hierarchy and member
                string measuresUn = DataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                string measure = null;
                // Hierarchy names are normalised with FixHierName before the case-insensitive
                // comparison, so a caption and a unique name for the measures hierarchy both
                // match. The first match wins.
                for (int i = 0; i < Hierarchies.Length; ++i)
                    if (string.Equals(FixHierName(conn, Hierarchies[i]), measuresUn, StringComparison.CurrentCultureIgnoreCase))
                    {
                        measure = Members[i];
                        break;
                    }

                // With no measure named among the inputs, the cube's default measure decides the
                // measure group.
                if (measure == null)
                    measure = DataEngine.GetHierProp(conn, measuresUn, "DEFAULT_MEMBER");

                // find the measure group name
                var measUn = DataEngine.FixMemberName(conn, measure, measuresUn);
                var measureGroup = DataEngine.GetMeasureProp(conn, measUn, "MEASUREGROUP_NAME");

                List<string> mdxMembers;
                string[] memberUNs = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, out mdxMembers);
                var cellRef = GenerateCellRef(ConnectionID, Hierarchies, Members, caller);

                LookupRWQuery query;
                // The lock covers the list search, the insert and the with-member append in
                // CreateLookupRWQuery, none of which lock on their own.
                if (ConnectionHasHierarchiesAutoExistsBug(Connections[ConnectionID]))
                {
                    lock(m_queriesrwByDim)
                    {
                        query = CreateLookupRWQuery(ConnectionID, cellRef, Hierarchies, memberUNs, measureGroup, mdxMembers, Members, measure);
                    }
                }
                else
                {
                    query = CreateLookupRWQuery(ConnectionID, cellRef, Hierarchies, memberUNs, measureGroup, mdxMembers);
                }

                // The request is keyed by member unique names, and the cell ref says where the
                // result is stored for the second pass.
                query.AddRequest(memberUNs, cellRef);
                Workbook.AddTwoPassCell(caller.Worksheet, caller.Row, caller.Column, false);
            }
        }

        /// <summary>
        /// The caller must hold the lock on m_queriesrwByDim, because this overload changes both
        /// the list and the query's with-member list without locking.
        /// </summary>
        private LookupRWQuery CreateLookupRWQuery(int ConnectionID, string cellRef, string[] Hierarchies, string[] MemberUNs, string MeasureGroup, List<string> mdxmems, string[] Members, string Measure)
        {
            LookupRWQuery query;

            if (!TryGetQuery(ConnectionID, Hierarchies, MemberUNs, MeasureGroup, m_queriesrwByDim, out query))
            {
                query = CreateLookupRWQuery(ConnectionID, Hierarchies, MeasureGroup);
                m_queriesrwByDim.Add(query);
            }
            if (mdxmems != null)
            {
                query.MdxColonWithMembers.AddRange(mdxmems);
            }

            return query;
        }

        /// <summary>
        /// The dictionary key is connection, hierarchies and measure group. Members are left out,
        /// so all cells on those hierarchies and that group share one query.
        /// </summary>
        private LookupRWQuery CreateLookupRWQuery(int ConnectionID, string cellRef, string[] Hierarchies, string[] MemberUNs, string MeasureGroup, List<string> mdxmems)
        {
            LookupRWQuery query;
            LookupRWQuery.HashKey key = new LookupRWQuery.HashKey(ConnectionID, Hierarchies, MeasureGroup);
            if (!m_queriesrw.TryGetValue(key, out query))
                query = m_queriesrw.GetOrAdd(key, k => CreateLookupRWQuery(ConnectionID, Hierarchies, MeasureGroup));
            if (mdxmems != null)
            {
                lock (query.MdxColonWithMembers)
                {
                    query.MdxColonWithMembers.AddRange(mdxmems);
                }
            }

            return query;
        }

        /// <summary>
        /// The measures hierarchy and KPI member are appended before captions are converted and
        /// before the cell ref is generated. The stored definition therefore holds the extended
        /// arrays, which TryGetKpiValue rebuilds in the same way to match it.
        /// </summary>
        public void AddKpiLookup(FormulaCell caller, int ConnectionID, string KpiName, string KpiPart, string[] Hierarchies, string[] Members)
        {
            string kpiFormula;
            AddMeasureHierarchyForKpi(ConnectionID, KpiName, KpiPart, ref Hierarchies, ref Members, out kpiFormula);

            // add a reference to the Kpi to the cube object model
            AddKpiMember(ConnectionID, kpiFormula);

            List<string> mdxmems;
            string[] MemberUNs = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, out mdxmems);

            // KPI lookups choose the list or the dictionary by server type, as ordinary lookups do.
            LookupQuery query = GetLookupQuery(caller, ConnectionID, Hierarchies, MemberUNs, mdxmems);
            
            string cellRef = GenerateCellRef(ConnectionID, Hierarchies, Members, caller);
            query.AddRequest(MemberUNs, cellRef);
            Workbook.AddTwoPassCell(caller.Worksheet, caller.Row, caller.Column, false);
        }

        /// <summary>
        /// Appends the measures hierarchy caption and a KPI formula member to the caller's arrays.
        /// Array.Resize replaces the arrays behind the ref parameters. Both arrays must be the same
        /// length on entry, because the member slot is indexed from the hierarchy length: two
        /// hierarchies and two members become three each, with the new pair at index 2.
        /// </summary>
        private void AddMeasureHierarchyForKpi(int ConnectionID, string KpiName, string KpiPart, ref string[] Hierarchies, ref string[] Members, out string MeasuresMem)
        {
            string MeasuresUN;
            Connection conn = Connections[ConnectionID];

            MeasuresUN = DataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            var MeasuresHier = DataEngine.GetHierProp(conn, MeasuresUN, "HIERARCHY_CAPTION");

            MeasuresMem = GenerateKpiFormula(KpiName, KpiPart);

            Array.Resize(ref Hierarchies, Hierarchies.Length + 1);
            Array.Resize(ref Members, Members.Length + 1);

            Hierarchies[Hierarchies.Length - 1] = MeasuresHier;
            Members[Hierarchies.Length - 1] = MeasuresMem;
        }

        /// <summary>
        /// KpiPart is matched without regard to case. For example, part "Goal" with name Sales
        /// gives KPIGoal("Sales"). Any part other than value, goal, status, trend or weight throws.
        /// </summary>
        private string GenerateKpiFormula(string KpiName, string KpiPart)
        {
            string kpi;

            switch (KpiPart.ToLower())
            {
                case "value":
                    kpi = "KPIValue";
                    break;
                case "goal":
                    kpi = "KPIGoal";
                    break;
                case "status":
                    kpi = "KPIStatus";
                    break;
                case "trend":
                    kpi = "KPITrend";
                    break;
                case "weight":
                    kpi = "KPIWeight";
                    break;

                default:
                    throw new Exception("Invalid Kpi part.");
            }

            return kpi + "(\"" + KpiName + "\")";
        }

        #region Value Retrieval

        /// <summary>
        /// Searches ordinary and read-write queries in that order and returns the first whose
        /// CellRefs contains the given ref.
        /// </summary>
        protected bool TryFindQuery(string cellRef, out LookupQuery query)
        {
            query = Queries.Concat(QueriesRW).FirstOrDefault(q => q.CellRefs.Contains(cellRef));
            return query != null;
        }

        /// <summary>
        /// Uses the ID-keyed dictionary only. Members does not take part, since the key holds just
        /// connection and hierarchies.
        /// </summary>
        protected bool TryGetQuery(int ConnectionID, string[] Hierarchies, string[] Members, out LookupQuery query)
        {
            return m_queries.TryGetValue(new LookupQuery.HashKeyByID(ConnectionID, Hierarchies), out query);
        }

        protected bool TryGetQuery(int ConnectionID, string[] Hierarchies, string[] Members, string MeasureGroup, out LookupRWQuery query)
        {
            return m_queriesrw.TryGetValue(new LookupRWQuery.HashKey(ConnectionID, Hierarchies, MeasureGroup), out query);
        }

        /// <summary>
        /// Linear search used for flagged connections. The connection's WITH members, or null when
        /// it has none, are passed to each match so that requests using different calculated
        /// members do not share a query.
        /// </summary>
        protected bool TryGetQuery(int ConnectionID, string[] Hierarchies, string[] Members, List<LookupQuery> candidates, out LookupQuery query)
        {
            ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMems;
            m_WithMembers.TryGetValue(ConnectionID, out withMems);

            foreach (LookupQuery q in candidates)
            {
                if (QueriesMatch(q, ConnectionID, Hierarchies, Members, withMems))
                {
                    query = q;
                    return true;
                }
            }

            query = null;
            return false;
        }

        /// <summary>
        /// Override point used only by the integer-ID list search. The Connection overload below
        /// calls Match directly.
        /// </summary>
        protected virtual bool QueriesMatch(LookupQuery q, int ConnectionID, string[] Hierarchies, string[] Members, ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMems)
        {
            return q.Match(ConnectionID, Hierarchies, Members, withMems);
        }

        protected bool TryGetQuery(Connection conn, string[] Hierarchies, string[] Members, List<LookupQuery> candidates, out LookupQuery query)
        {
            ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMems;
            m_WithMembers.TryGetValue(conn.Id, out withMems);

            foreach (LookupQuery q in candidates)
            {
                if (q.Match(conn, Hierarchies, Members, withMems))
                {
                    query = q;
                    return true;
                }
            }

            query = null;
            return false;
        }

        protected bool TryGetQuery(string connectionName, string[] Hierarchies, string[] Members, List<LookupQuery> candidates, out LookupQuery query)
        {
            return TryGetQuery(Connections[connectionName], Hierarchies, Members, candidates, out query);
        }

        protected bool TryGetQuery(int ConnectionID, string[] Hierarchies, string[] Members, string MeasureGroup, List<LookupRWQuery> candidates, out LookupRWQuery query)
        {
            ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMems;
            m_WithMembers.TryGetValue(ConnectionID, out withMems);

            foreach (LookupRWQuery q in candidates)
            {
                if (q.Match(ConnectionID, Hierarchies, Members, MeasureGroup, withMems))
                {
                    query = q;
                    return true;
                }
            }

            query = null;
            return false;
        }

        /// <summary>
        /// Empty hooks that derived classes can override to act when the first or second pass ends.
        /// </summary>
        public virtual void FirstPassComplete()
        {
        }

        public virtual void SecondPassComplete()
        {
        }

        /// <summary>
        /// Public entry point: it always allows the fallback search and the one-off query when the
        /// cell's own result is missing.
        /// </summary>
        public LookupReturnTypes TryGetValue(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members, out double? Value, out string Text)
        {
            return TryGetValue(caller, ConnectionID, Hierarchies, Members, true, out Value, out Text);
        }

        /// <param name="tryFindAlternateCell">The function cell may have moved since first pass, so we look 
        /// up a cell's value by it's location (via the lookup definition). If we dont find a cell in that location
        /// we try another tactic and try to match it based on its inputs</param>
        private LookupReturnTypes TryGetValue(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members, bool tryFindAlternateCell, out double? Value, out string Text)
        {
            string baseCellRef;
            string fullCellRef = null;

            baseCellRef = GetBaseCellRef(caller);
            var cnt = SpreadsheetCommon.GetFormulaCountForCell(baseCellRef, m_formulaCounts);

            // A count of one means a single formula in the cell, so index 0 is used directly. With
            // several formulas the stored definitions are matched on the inputs, and index 0 is
            // the fallback. For example, count 3 with a matching second definition yields that
            // definition's full ref.
            if (cnt != 0)
            {
                if (cnt == 1)
                    fullCellRef = SpreadsheetCommon.MakeFullCellRefFromBase(baseCellRef, 0);
                else if (!TryFindLookupDefinition(baseCellRef, ConnectionID, Hierarchies, Members, out fullCellRef))
                    fullCellRef = SpreadsheetCommon.MakeFullCellRefFromBase(baseCellRef, 0);

                if (fullCellRef != null)
                {
                    // Numeric results are checked before text, so a ref present in both returns
                    // the number.
                    if (m_LookupNumericResults.TryGetValue(fullCellRef, out Value))
                    {
                        Text = null;
                        return LookupReturnTypes.Number;
                    }

                    else if (m_LookupTextResults.TryGetValue(fullCellRef, out Text))
                    {
                        return LookupReturnTypes.Text;
                    }
                }
            }

            // At this point we haven't found the cell by its location.
            // If this is the initial attempt (tryFindAlternateCell == true), look through all the queries
            // to see if any of them have this cell ref or match the inputs and, if so, return that query's result
            // (or its error if the query is in an exception state).
            // Otherwise run a new query just for this cell.
            if (tryFindAlternateCell)
            {
                List<string> mdxMems;
                string[] MemberUNs = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, out mdxMems);
                LookupQuery query;

                // A query that failed during execution returns its error text and raises
                // OnFormulaException, instead of running the lookup again.
                if (TryFindQuery(fullCellRef, out query) || TryGetQuery(ConnectionID, Hierarchies, MemberUNs, out query))
                {
                    if (query.HasException)
                    {
                        OnFormulaException(query.Exception);
                        Value = null;
                        Text = query.FunctionErrorMessage;
                        return LookupReturnTypes.Error;
                    }

                    string cellRef;
                    if (query.TryGetCellRef(MemberUNs, out cellRef))
                    {
                        if (m_LookupNumericResults.TryGetValue(cellRef, out Value))
                        {
                            Text = null;
                            return LookupReturnTypes.Number;
                        }
                        else if (m_LookupTextResults.TryGetValue(cellRef, out Text))
                        {
                            return LookupReturnTypes.Text;
                        }
                    }
                }

                // The placeholder ref is used only inside this one-off query to read its answer
                // back from the event args, not from the shared result dictionaries.
                string cellref = "#";
                // The new query is not added to m_queries or to any list, so it serves this single
                // cell only.
                query = CreateLookupQuery(caller, ConnectionID, Hierarchies, MemberUNs);
                query.AddRequest(MemberUNs, cellref);
                if (mdxMems != null)
                    query.MdxColonWithMembers.AddRange(mdxMems);

                LookupQueryExecutionRequiredEventArgs args = OnLookupQueryExecutionRequired(Connections[query.ConnectionID], query);
                // Null args mean no result came back for the query; the method then falls through
                // to the #query! error.
                if (args != null)
                {
                    if (args.NumericResults.TryGetValue(cellref, out Value))
                    {
                        Text = null;
                        return LookupReturnTypes.Number;
                    }
                    else
                    {
                        if (args.TextResults.TryGetValue(cellref, out Text))
                        {
                            return LookupReturnTypes.Text;
                        }
                    }
                }
            }

            Text = "#query!";
            Value = null;
            return LookupReturnTypes.Error;
        }

        /// <summary>
        /// Rebuilds the extended hierarchy and member arrays exactly as AddKpiLookup did, so that
        /// the definition and query matching in TryGetValue see the same inputs as in the first
        /// pass.
        /// </summary>
        public LookupReturnTypes TryGetKpiValue(FormulaCell caller, int ConnectionID, string KpiName, string KpiPart, string[] Hierarchies, string[] Members, out double? Value, out string Text)
        {
            string kpiFormula;

            AddMeasureHierarchyForKpi(ConnectionID, KpiName, KpiPart, ref Hierarchies, ref Members, out kpiFormula);

            return TryGetValue(caller, ConnectionID, Hierarchies, Members, out Value, out Text);
        }

        /// <summary>
        /// Reads only the result stored for the cell's first formula (index 0), whatever the
        /// formula count.
        /// </summary>
        public bool TryGetIsLeaf(FormulaCell caller, out bool IsLeaf)
        {
            var baseCellRef = GetBaseCellRef(caller);

            string fullCellRef = SpreadsheetCommon.MakeFullCellRefFromBase(baseCellRef, 0);

            return m_LookupLeafResults.TryGetValue(fullCellRef, out IsLeaf);
        }

        #endregion

        #region CalcMeasures

        private bool HasCalcMeasures
        {
            get { return m_CalcMeasures != null && m_CalcMeasures.Count > 0; }
        }

        /// <summary>
        /// Names beginning with '[' are treated as unique names and never as calculated measures.
        /// Measure must be non-empty when any calculated measures exist, because its first
        /// character is read.
        /// </summary>
        private bool IsCalcMeasure(string Measure)
        {
            return HasCalcMeasures && Measure[0] != '[' && m_CalcMeasures.ContainsKey(Measure);
        }

        /// <summary>
        /// Matching is case-sensitive against fourteen prefixes, each ending in a colon, so "MAX:"
        /// does not match "MAXATLEVEL:".
        /// </summary>
        private bool IsCalcMeasurePrefix(string Measure)
        {
            if (Measure.StartsWith("7DAYAVG:") ||
                Measure.StartsWith("AVGMTD:") ||
                Measure.StartsWith("AVGPERIODSTODATE:") ||
                Measure.StartsWith("AVGYTD:") ||
                Measure.StartsWith("BASKETANALYSIS:") ||
                Measure.StartsWith("MAX:") ||
                Measure.StartsWith("MAXATLEVEL:") ||
                Measure.StartsWith("MIN:") ||
                Measure.StartsWith("MINATLEVEL:") ||
                Measure.StartsWith("CALCRANGE:") ||
                Measure.StartsWith("CALCRANGELEV:") ||
                Measure.StartsWith("SUMMTD:") ||
                Measure.StartsWith("SUMPERIODSTODATE:") ||
                Measure.StartsWith("SUMYTD:"))
                return true;
            return false;
        }

        protected string GetNextCalculatedMemberCaption()
        {
            return GetWithMemberCaption(false);
        }

        #endregion

        #region LookupDefinitions

        /// <summary>
        /// Several formulas in one cell share a base ref, so each base ref holds a bag of
        /// definitions. ConcurrentBag allows adds from several threads.
        /// </summary>
        private void AddLookupDefinition(string cellRef, int connectionID, string[] hierarchies, string[] members)
        {
            string baseCellRef = SpreadsheetCommon.MakeBaseCellRefFromFull(cellRef);
            m_lookupDefinitions.GetOrAdd(baseCellRef, k => new ConcurrentBag<LookupDefinition>()).Add(new LookupDefinition(cellRef, connectionID, hierarchies, members));
        }

        private bool TryFindLookupDefinition(string baseCellRef, int connectionID, string[] hierarchies, string[] members, out string fullCellRef)
        {
            ConcurrentBag<LookupDefinition> lookupDefinitions;
            if (m_lookupDefinitions.TryGetValue(baseCellRef, out lookupDefinitions))
            {
                // The bag has no set enumeration order, so if two definitions match the same
                // inputs, which one is returned is not fixed.
                LookupDefinition def = lookupDefinitions.FirstOrDefault(l => l.Matches(connectionID, hierarchies, members));
                if (def != null)
                {
                    fullCellRef = def.FullCellRef;
                    return true;
                }
            }

            fullCellRef = null;
            return false;
        }

        #endregion

        #region LookupTabular
        /// <summary>
        /// Same scheme as AddLookupDefinition, keyed on measure, columns and values instead of
        /// hierarchies and members.
        /// </summary>
        private void AddTabularLookupDefinition(string cellRef, int connectionID, string measure, string[] columns, object[] values)
        {
            string baseCellRef = SpreadsheetCommon.MakeBaseCellRefFromFull(cellRef);
            m_tabularlookupDefinitions.GetOrAdd(baseCellRef, k => new ConcurrentBag<TabularLookupDefinition>()).Add(new TabularLookupDefinition(cellRef, connectionID, measure, columns, values));
        }

        private bool TryFindTabularLookupDefinition(string baseCellRef, int connectionID, string measure, string[] columns, object[] values, out string fullCellRef)
        {
            ConcurrentBag<TabularLookupDefinition> lookupDefinitions;
            if (m_tabularlookupDefinitions.TryGetValue(baseCellRef, out lookupDefinitions))
            {
                TabularLookupDefinition def = lookupDefinitions.FirstOrDefault(l => l.Matches(connectionID, measure, columns, values));
                if (def != null)
                {
                    fullCellRef = def.FullCellRef;
                    return true;
                }
            }

            fullCellRef = null;
            return false;
        }
        /// <summary>
        /// Nulls are removed before the key is built, so a null filter value drops that column from
        /// the query grouping. The cell ref and any definition are made before validation, so they
        /// exist even when the values are then rejected with a MetadataException that names the
        /// first bad column.
        /// </summary>
        public void AddTabularLookup(FormulaCell caller, int ConnectionID, string Measure, string[] Columns, object[] Values)
        {
            // Check if any values are missing that the function supports - e.g. Null for Multi_Value_IN
            RemoveNulls(ref Columns, ref Values);

            var key = new LookupTabularQuery.HashKey(ConnectionID, Columns);

            LookupTabularQuery query;
            if (!m_tablequeries.TryGetValue(key, out query))
                query = m_tablequeries.GetOrAdd(key, k => CreateLookupTabularQuery(ConnectionID, Columns));

            string cellRef = GenerateCellRef(ConnectionID, Measure, Columns, Values, caller);
            int invalidIndex;
            // Validation converts Values in place to the query's column types, so the request is
            // stored with the converted values. Values must be in the same order as the query's
            // ColumnTypes.
            if (TryValidateValues(Values, query.ColumnTypes, out invalidIndex))
            {
                query.AddRequest(Values, Measure, cellRef);
                Workbook.AddTwoPassCell(caller.Worksheet, caller.Row, caller.Column, false);
            }
            else
                throw new MetadataException("Member for " + query.ColumnNames[invalidIndex] + " was not valid.");
        }

        /// <summary>
        /// Drops each column whose paired value is null. For example, columns [A, B, C] with values
        /// [1, null, "x"] become [A, C] and [1, "x"]. With no nulls, both arrays are left as they
        /// are.
        /// </summary>
        private void RemoveNulls(ref string[] columns, ref object[] values)
        {
            if (values.Contains(null))
            {
                List<string> newColumns = new List<string>();
                List<object> newValues = new List<object>();
                for (int i = 0; i < columns.Length; i++)
                {
                    if (values[i] != null)
                    {
                        newColumns.Add(columns[i]);
                        newValues.Add(values[i]);
                    }
                }
                columns = newColumns.ToArray();
                values = newValues.ToArray();
            }
        }

        /// <summary>
        /// Each typed branch either converts the value in place and continues, or fails with the
        /// index of the bad value. Values must not be null, which RemoveNulls ensures in
        /// AddTabularLookup.
        /// </summary>
        private bool TryValidateValues(object[] values, DataTypes[] types, out int invalidIndex)
        {
            for (int i = 0; i < values.Length; i++)
            {
                object val = values[i];
                switch (types[i])
                {
                    case DataTypes.Numeric:
                        {
                            if (val.GetType() == typeof(double))
                                continue;
                            else if (val.GetType() == typeof(string))
                            {
                                double number;
                                // NumberStyles.Any with the workbook culture accepts group
                                // separators and currency symbols; for example, "1,234.5" parses
                                // to 1234.5 under an en-US culture.
                                if (double.TryParse((string)val, NumberStyles.Any, Workbook.CurrentCulture, out number))
                                {
                                    values[i] = number;
                                    continue;
                                }
                                else
                                {
                                    invalidIndex = i;
                                    return false;
                                }
                            }
                            else
                            {
                                invalidIndex = i;
                                return false;
                            }
                        }
                    case DataTypes.DateTime:
                        {
                            if (val.GetType() == typeof(DateTime))
                                continue;
                            else if (val.GetType() == typeof(double))
                            {
                                // Spreadsheet dates arrive as OLE serial numbers; for example, 1.5
                                // becomes 31 December 1899 at noon.
                                values[i] = DateTime.FromOADate((double)val);
                                continue;
                            }
                            else if (val.GetType() == typeof(string))
                            {
                                DateTime date;
                                if (DateTime.TryParse((string)val, Workbook.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out date))
                                {
                                    values[i] = date;
                                    continue;
                                }
                                else
                                {
                                    invalidIndex = i;
                                    return false;
                                }
                            }
                            else
                            {
                                invalidIndex = i;
                                return false;
                            }
                        }
                    case DataTypes.Boolean:
                        {
                            if (val.GetType() == typeof(bool))
                                continue;
                            else if (val.GetType() == typeof(double))
                            {
                                // The double is truncated to an integer first, so 0.7 gives false
                                // and 2 gives true.
                                values[i] = ((int)(double)val != 0);
                                continue;
                            }
                            else if (val.GetType() == typeof(string))
                            {
                                bool result;
                                // bool.TryParse accepts only "true" or "false", in any case.
                                if (bool.TryParse((string)val, out result))
                                {
                                    values[i] = result;
                                    continue;
                                }
                                else
                                {
                                    invalidIndex = i;
                                    return false;
                                }
                            }
                            else
                            {
                                invalidIndex = i;
                                return false;
                            }
                        }
                    case DataTypes.Other:
                        // not supported
                        break;
                }
                // Only Other columns, or types not handled above, reach this point, since every
                // typed branch continues. Their non-string values are stored as ToString text.
                if (val.GetType() != typeof(string))
                    values[i] = val.ToString();
            }
            invalidIndex = -1;
            return true;
        }
        #endregion
    }
}
