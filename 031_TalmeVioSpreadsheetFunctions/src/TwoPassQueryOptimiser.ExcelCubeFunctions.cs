/*
 * Collects the cube lookups requested by spreadsheet formula cells during a first pass, and
 * exposes the gathered queries and result dictionaries for a second pass. Cube member and set
 * functions record the caption they display together with the unique names it stands for, keyed by
 * caption. Later functions that receive that caption as an argument can then turn it back into
 * unique names; when one caption maps to different unique names, the caller's formula text is
 * parsed to find the referenced cell. Lookups are grouped into shared queries keyed by connection
 * and hierarchies, or into a locked list when ConnectionHasHierarchiesAutoExistsBug is true for
 * the connection. Reset replaces all query collections before a new collection pass, and member,
 * hierarchy, KPI and cube metadata is read through DataEngine.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Client;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.SpreadsheetFunctions
{
    /// <summary>
    /// QueryOptimiser that runs in two passes. First pass to find all the required queries and a second pass to run them.
    /// </summary>
    public abstract partial class TwoPassQueryOptimiser : SerialisableObject, IQueryOptimiser, IHierarchyNameFixer
    {
        /// <summary>
        /// Builds, at most once, a snapshot of the named ranges as NamedRange records (name, sheet
        /// name, column, row) and skips names whose RefersToRange is null.
        /// TryGetExcelCubeStoredItem reads this snapshot, and Reset sets it back to null so that it
        /// is rebuilt on the next use.
        /// </summary>
        private void PopulateNamedRangesCopy()
        {
            // Fast path that returns without taking the lock once a snapshot exists.
            if (m_NamedRangesCopy != null)
            {
                return;
            }
            lock (m_NamedRanges)
            {
                // Checked again inside the lock, because another thread may have started the
                // snapshot between the first check and taking the lock; this keeps a second thread
                // from building a second list.
                if (m_NamedRangesCopy != null)
                {
                    return;
                }
                m_NamedRangesCopy = new List<NamedRange>();
                foreach (IName name in m_NamedRanges)
                {
                    if (name.RefersToRange != null)
                    {
                        m_NamedRangesCopy.Add(new NamedRange(name.Name, name.RefersToRange.Worksheet.Name, name.RefersToRange.Column, name.RefersToRange.Row));
                    }
                }
            }
        }

        /// <summary>
        /// Combines the three lookup query stores (keyed by connection ID, keyed by connection, and
        /// the per-dimension list) lazily, so the sequence reflects whatever has been added by the
        /// time it is enumerated.
        /// </summary>
        public virtual System.Collections.Generic.IEnumerable<TalmeVio.SpreadsheetFunctions.Queries.LookupQuery> Queries
        {
            get
            {
                return m_queries.Values.Concat(m_queriesbyconn.Values).Concat(m_queriesByDim);
            }
        }

        public virtual System.Collections.Generic.IEnumerable<TalmeVio.SpreadsheetFunctions.Queries.LookupRWQuery> QueriesRW
        {
            get
            {
                // Read/write queries come from the keyed store plus the per-dimension list, in the
                // same way as Queries.
                return m_queriesrw.Values.Concat(m_queriesrwByDim);
            }
        }

        public virtual System.Collections.Generic.IEnumerable<TalmeVio.SpreadsheetFunctions.Queries.TimeDataSeriesQuery> TimeDataSeriesQueries
        {
            get
            {
                return m_timedataseriesqueries.Values;
            }
        }

        public virtual System.Collections.Generic.IEnumerable<TalmeVio.SpreadsheetFunctions.Queries.MdxDataSeriesQuery> MdxDataSeriesQueries
        {
            get
            {
                return m_mdxdataseriesqueries.Values;
            }
        }

        public virtual System.Collections.Generic.IEnumerable<TalmeVio.SpreadsheetFunctions.Queries.LookupTabularQuery> TableQueries
        {
            get
            {
                return m_tablequeries.Values;
            }
        }

        public virtual System.Collections.Generic.IEnumerable<TalmeVio.SpreadsheetFunctions.Queries.CubeCommentQuery> CubeCommentQueries
        {
            get
            {
                return m_cubecommentqueries.Values;
            }
        }

        /// <summary>
        /// Always true for this optimiser, because values are produced by the second pass and are
        /// not computed at the time of the call.
        /// </summary>
        public bool IsTwoPass { get { return true; } }

        public Dictionary<string, double?> NumericResults
        {
            get { return m_LookupNumericResults; }
        }

        public Dictionary<string, string> TextResults
        {
            get { return m_LookupTextResults; }
        }

        public Dictionary<string, bool> LeafResults
        {
            get { return m_LookupLeafResults; }
        }

        public Dictionary<string, double?[]> SeriesResults
        {
            get { return m_SeriesResults; }
        }

        public System.Collections.Generic.Dictionary<string, TalmeVio.Model.CubeComments.CubeComment> CommentResults
        {
            get
            {
                return m_LookupCommentResults;
            }
        }

        public IDictionary<string, CalcMemberFunctionBase> CalculatedMembers
        {
            get { return m_CalcMeasures; }
        }

        public int TotalFormulaCellCount
        {
            // Counts the distinct keys in m_formulaCounts, and returns 0 if Reset has not yet
            // created that dictionary.
            get { return m_formulaCounts == null ? 0 : m_formulaCounts.Count; }
        }

        protected DataEngine DataEngine { get; set; }

        protected Workbook Workbook { get; set; }

        protected ConnectionCollection Connections { get { return Workbook.Connections; } }

        public bool CheckForNonUniqueCaptions
        {
            get { return m_CheckForNonUniqueCaptions; }
            set { m_CheckForNonUniqueCaptions = value; }
        }

        internal bool IgnoreCaseForHierarchyNames
        {
            get { return m_IgnoreCaseForHierarchyNames; }
        }

        /// <summary>
        /// Starts a new collection pass by replacing every query store and definition bag with an
        /// empty one, and by dropping the named ranges and their snapshot. The result dictionaries
        /// and the stored cube member and set maps are not cleared here. The workbook's two-pass
        /// cell marks are reset last.
        /// </summary>
        public virtual void Reset()
        {
            m_NamedRanges = null;
            m_NamedRangesCopy = null;
            m_queries = new ConcurrentDictionary<LookupQuery.HashKeyByID, LookupQuery>();
            m_queriesbyconn = new ConcurrentDictionary<LookupQuery.HashKeyByConnection, LookupQuery>();
            m_queriesrw = new ConcurrentDictionary<LookupRWQuery.HashKey, LookupRWQuery>();
            m_rankqueries = new ConcurrentDictionary<RankingQuery.HashKey, Lazy<RankingQuery>>();
            m_timedataseriesqueries = new ConcurrentDictionary<TimeDataSeriesQuery.HashKey, TimeDataSeriesQuery>();
            m_mdxdataseriesqueries = new ConcurrentDictionary<MdxDataSeriesQuery.HashKey, MdxDataSeriesQuery>();
            m_mdxqueries = new ConcurrentDictionary<MdxQuery.HashKey, Lazy<MdxQuery>>();
            m_mdxsetqueries = new ConcurrentDictionary<MdxSetQuery.HashKey, Lazy<MdxSetQuery>>();
            m_queriesByDim = new List<LookupQuery>();
            m_queriesrwByDim = new List<LookupRWQuery>();
            m_tablequeries = new ConcurrentDictionary<LookupTabularQuery.HashKey, LookupTabularQuery>();
            m_cubecommentqueries = new ConcurrentDictionary<CubeCommentQuery.HashKey, CubeCommentQuery>();
            m_formulaCounts = new ConcurrentDictionary<string, int>();
            m_lookupDefinitions = new ConcurrentDictionary<string, ConcurrentBag<LookupDefinition>>();
            m_tabularlookupDefinitions = new ConcurrentDictionary<string, ConcurrentBag<TabularLookupDefinition>>();
            Workbook.ResetTwoPassCells();
        }

        /// <summary>
        /// Registers one lookup whose hierarchies and member unique names are already known. It
        /// finds or creates the shared query for the connection and hierarchies, adds the member
        /// tuple under a reference string built from the caller's cell, and marks that cell as a
        /// two-pass cell.
        /// </summary>
        public void AddLookup(Connection Connection, string[] Hierarchies, string[] Members, FormulaCell caller)
        {
            LookupQuery query = GetLookupQuery(Connection, Hierarchies, Members);

            String CellRef = GenerateCellRef(Connection.Id, Hierarchies, Members, caller);

            query.AddRequest(Members, CellRef);

            Workbook.AddTwoPassCell(caller.Worksheet, caller.Row, caller.Column, false);
        }

        /// <summary>
        /// This method is intended to allow cache sharing between different users that share the same Data Engine.
        /// </summary>
        protected virtual LookupQuery GetLookupQuery(Connection Connection, string[] Hierarchies, string[] Members)
        {
            // On connections with the auto-exists issue, queries are kept in a plain list searched
            // by TryGetQuery, which also receives the members. The lock is needed because List is
            // not thread-safe.
            if (ConnectionHasHierarchiesAutoExistsBug(Connection))
            {
                lock (m_queriesByDim)
                {
                    LookupQuery query;
                    if (!TryGetQuery(Connection, Hierarchies, Members, m_queriesByDim, out query))
                    {
                        query = CreateLookupQuery(Connection, Hierarchies);
                        m_queriesByDim.Add(query);
                    }
                    return query;
                }
            }
            else
            {
                //normal version where we can filter GetCellSet queries by connection.
                LookupQuery query;
                // In the normal case there is one query per connection and hierarchy combination.
                // TryGetValue avoids creating the factory delegate on the common hit path, and
                // GetOrAdd settles races between threads: the factory may run more than once, but
                // only one query is stored and returned.
                var cellsetKey = new LookupQuery.HashKeyByConnection(Connection, Hierarchies);
                if (!m_queriesbyconn.TryGetValue(cellsetKey, out query))
                {
                    query = m_queriesbyconn.GetOrAdd(cellsetKey, (k) => CreateLookupQuery(Connection, Hierarchies));
                }
                return query;
            }
        }

        /// <summary>
        /// Second-pass read of a cell's value, keyed by the base reference of the caller's sheet,
        /// column and row. Numeric results are checked before text results. A cell found in neither
        /// dictionary gives Error, with the text "#query!".
        /// </summary>
        public LookupReturnTypes TryGetValue(FormulaCell caller, out double? Value, out string Text)
        {
            String RangeRef = GetBaseCellRef(caller);
            if (m_LookupNumericResults.TryGetValue(RangeRef, out Value))
            {
                Text = null;
                return LookupReturnTypes.Number;
            }
            else if (m_LookupTextResults.TryGetValue(RangeRef, out Text))
            {
                return LookupReturnTypes.Text;
            }
            else
            {
                Text = "#query!";
                return LookupReturnTypes.Error;
            }
        }

        private string GetBaseCellRef(FormulaCell caller)
        {
            return SpreadsheetCommon.GetBaseCellRef(caller.Worksheet, caller.Column, caller.Row);
        }

        /// <summary>
        /// Wraps a caption in square brackets unless it already starts with '['. For example
        /// "Sales" becomes "[Sales]" and "[Sales]" is returned unchanged; null and empty input are
        /// returned as they are.
        /// </summary>
        private static string FixMemberCaption(string Caption)
        {
            if (string.IsNullOrEmpty(Caption) || (Caption[0] == '['))
                return Caption;
            else
                return "[" + Caption + "]";
        }

        /// <summary>
        /// Returns null for an empty member. Otherwise it resolves the member argument (formula
        /// argument index 1) through the stored cube members, falls back to the bracketed caption
        /// when that fails, and asks DataEngine for the property.
        /// </summary>
        public string GetMemberProp(FormulaCell caller, string FunctionName, string ConnectionName, string Member, string Prop)
        {
            if (string.IsNullOrEmpty(Member))
                return null;
            Connection conn = this.Connections[ConnectionName];
            string MemberUname;

            ExcelCubeMember mem;
            if (TryGetExcelCubeMember(caller, FunctionName, 1, ConnectionName, Member, out mem))
            {
                MemberUname = mem.UniqueName;
            }
            else
            {
                MemberUname = FixMemberCaption(Member);
            }

            return DataEngine.GetMemberProp(conn, MemberUname, Prop);
        }

        /// <summary>
        /// Resolves the member text to its unique name and hierarchy through DataEngine and uses
        /// the cube caption unless Caption is supplied. The caption-to-unique-name pairing is then
        /// recorded for the caller's cell, so that later formulas that pass this caption, or point
        /// to this cell, can resolve it.
        /// </summary>
        public string GetMember(string ConnectionName, string Member, string Caption, FormulaCell caller)
        {
            Connection conn = this.Connections[ConnectionName];
            string MemberUname = DataEngine.GetMemberProp(conn, DataEngine.FixMemberName(conn, Member), "MEMBER_UNIQUE_NAME");
            string Hierarchy = DataEngine.GetMemberProp(conn, MemberUname, "HIERARCHY_UNIQUE_NAME");
            string ReturnCaption;
            if (string.IsNullOrEmpty(Caption))
            {
                ReturnCaption = DataEngine.GetMemberProp(conn, MemberUname, "MEMBER_CAPTION");
            }
            else
            {
                ReturnCaption = Caption;
            }

            StoreCubeMember(ReturnCaption, Hierarchy, MemberUname, caller);

            return ReturnCaption;
        }

        /// <summary>
        /// Turns a KPI and a part number into a displayed caption, and records the measure
        /// expression behind it. Part 6 goes through GetMember; parts 1 to 4 map to KpiValue,
        /// KpiGoal, KpiStatus and KpiTrend on the measures hierarchy; part 5 throws
        /// NotImplementedException and any other part throws ArgumentException.
        /// </summary>
        public string GetKpiMember(string ConnectionName, string Kpi, int KpiPart, string Caption, FormulaCell caller)
        {
            Connection conn = this.Connections[ConnectionName];
            string Measure;
            string Add;

            // Handled before the measures hierarchy is read, because the time member is fetched as
            // a KPI property and then resolved as an ordinary member.
            if (KpiPart == 6)
            {
                string kpiCurrentTimeMember = DataEngine.GetKpiProp(conn, Kpi, "KPI_CURRENT_TIME_MEMBER");
                return GetMember(ConnectionName, kpiCurrentTimeMember, Caption, caller);
            }

            string MeasuresHier = DataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

            switch (KpiPart)
            {
                case 1:
                    Measure = "KpiValue";
                    Add = "";
                    break;
                case 2:
                    Measure = "KpiGoal";
                    Add = " Goal";
                    break;
                case 3:
                    Measure = "KpiStatus";
                    Add = " Status";
                    break;
                case 4:
                    Measure = "KpiTrend";
                    Add = " Trend";
                    break;
                case 5:
                    throw new System.NotImplementedException("KpiWeight not supported.");
                default:
                    throw new System.ArgumentException();
            }

            // For example Kpi "Profit" with part 3 gives the expression KpiStatus("Profit") and,
            // when no caption is given, the caption "Profit Status".
            Measure = Measure + "(\"" + Kpi + "\")";

            string ReturnCaption;
            if (string.IsNullOrEmpty(Caption))
            {
                ReturnCaption = Kpi + Add;
            }
            else
            {
                ReturnCaption = Caption;
            }

            StoreCubeMember(ReturnCaption, MeasuresHier, Measure, caller);

            return ReturnCaption;
        }

        /// <summary>
        /// Cells that produce the same caption share one collection, whose Match is seeded with the
        /// unique name of the first cell that created it. When a later cell adds a different unique
        /// name for that caption, AllTheSame is cleared. From then on TryGetExcelCubeMember can no
        /// longer take the first entry and has to work out which cell the formula refers to.
        /// </summary>
        private void StoreCubeMember(string Caption, string Hierarchy, string UniqueName, FormulaCell caller)
        {
            ConcurrentMemberCollection<ExcelCubeMember, string> possible = m_ExcelCubeMembers.GetOrAdd(Caption, new ConcurrentMemberCollection<ExcelCubeMember, string>(UniqueName));
            possible.Add(new ExcelCubeMember(Caption, UniqueName, Hierarchy, caller.Worksheet, caller.Column, caller.Row));
            // Count greater than one skips the first add, which matches trivially because Match
            // was seeded from that same unique name.
            if (possible.AllTheSame && possible.Count > 1)
            {
                if (possible.Match != UniqueName)
                {
                    possible.AllTheSame = false;
                }
            }
        }

        /// <summary>
        /// Unlike lookups, the set query runs at once through OnSetQueryExecutionRequired. When the
        /// set is not empty, its members are stored under Caption, with the hierarchy taken from
        /// the first unique name. The caption is returned unchanged in every case.
        /// </summary>
        public string GetSet(FormulaCell caller, string FunctionName, string ConnectionName, string SetExpression, string Caption, int SortOrder, string SortBy)
        {
            Connection conn = this.Connections[ConnectionName];

            SetQuery query = new SetQuery(conn);
            query.SetExpression = SetExpression;
            query.SortOrder = SortOrder;
            query.SortBy = SortBy;

            // A SortBy caption that cannot be resolved makes CaptionToUniqueName throw. The
            // exception is swallowed, so the assignment never happens and the text passes on as
            // given.
            if (!string.IsNullOrEmpty(query.SortBy))
            {
                try
                {
                    query.SortBy = CaptionToUniqueName(caller, FunctionName, ConnectionName, query.SortBy);
                }
                catch
                {
                }
            }

            OnSetQueryExecutionRequired(conn, query);

            // An empty result stores nothing. A later GetRankedMember or GetSetCount with this
            // caption then finds no set, unless another cell stored the same caption, and throws.
            if (query.UniqueNames.Count > 0)
            {
                string Hierarchy = DataEngine.GetMemberProp(conn, query.UniqueNames[0], "HIERARCHY_UNIQUE_NAME");

                StoreCubeSet(Caption, Hierarchy, query.ReverseOrder, query.UniqueNames.ToArray(), query.Captions.ToArray(), caller);

            }

            return Caption;
        }

        /// <summary>
        /// Follows the same pattern as StoreCubeMember, but compares the whole unique-name array
        /// with TalmeVio.Collections.IList.Equals against the first stored array.
        /// </summary>
        private void StoreCubeSet(string Caption, string Hierarchy, bool ReverseOrder, string[] UniqueNames, string[] Captions, FormulaCell caller)
        {
            ConcurrentMemberCollection<ExcelCubeSet, string[]> possible = m_ExcelCubeSets.GetOrAdd(Caption, new ConcurrentMemberCollection<ExcelCubeSet, string[]>(UniqueNames));
            possible.Add(new ExcelCubeSet(Caption, UniqueNames, Captions, Hierarchy, ReverseOrder, caller.Worksheet, caller.Column, caller.Row));

            if (possible.AllTheSame && possible.Count > 1)
            {
                if (!TalmeVio.Collections.IList.Equals(possible.Match, UniqueNames))
                {
                    possible.AllTheSame = false;
                }
            }
        }

        /// <summary>
        /// Looks up the set named by formula argument index 1 and picks the member at the 1-based
        /// Index. For a reversed set of 5 names, Index 1 maps to position 4 and Index 5 to position
        /// 0; forward, Index 1 maps to position 0. An Index outside 1 to Length fails when the
        /// array is indexed. The chosen member is then stored under its caption, so later functions
        /// can resolve it.
        /// </summary>
        public string GetRankedMember(FormulaCell caller, string FunctionName, string ConnectionName, string SetCaption, int Index, string MemberCaption)
        {
            ExcelCubeSet Set;
            if (!TryGetExcelCubeSet(caller, FunctionName, 1, SetCaption, out Set))
            {
                throw new ArgumentException();
            }

            int MemberIndex;
            if (Set.ReverseOrder)
            {
                MemberIndex = Set.UniqueNames.Length - Index;
            }
            else
            {
                MemberIndex = Index - 1;
            }
            string MemberUName = Set.UniqueNames[MemberIndex];
            string ReturnCaption;
            if (string.IsNullOrEmpty(MemberCaption))
            {
                ReturnCaption = Set.Captions[MemberIndex];
            }
            else
            {
                ReturnCaption = MemberCaption;
            }

            StoreCubeMember(ReturnCaption, Set.Hierarchy, MemberUName, caller);

            return ReturnCaption;
        }

        /// <summary>
        /// The set caption is read from formula argument index 0. An unresolvable set throws
        /// ArgumentException instead of returning 0.
        /// </summary>
        public int GetSetCount(FormulaCell caller, string FunctionName, string SetCaption)
        {
            ExcelCubeSet Set;
            if (!TryGetExcelCubeSet(caller, FunctionName, 0, SetCaption, out Set))
            {
                throw new ArgumentException();
            }
            return Set.UniqueNames.Length;
        }

        /// <summary>
        /// Registers a lookup whose members are given as captions. Each caption is resolved to a
        /// unique name and a hierarchy, and the cell reference is built from the original captions
        /// while the request itself carries the unique names. This overload keys its normal-case
        /// queries by connection ID in m_queries, whereas the other AddLookup uses m_queriesbyconn.
        /// </summary>
        public void AddLookup(FormulaCell caller, string FunctionName, string ConnectionName, string[] Members)
        {
            string[] Hierarchies;
            string[] UniqueNames = CaptionsToUniqueNames(caller, FunctionName, ConnectionName, Members, out Hierarchies);
            Connection conn = this.Connections[ConnectionName];
            String CellRef = GenerateCellRef(conn.Id, Hierarchies, Members, caller);

            if (ConnectionHasHierarchiesAutoExistsBug(Connections[ConnectionName]))
            {
                lock (m_queriesByDim)
                {
                    LookupQuery query;
                    //Use the Unique Hierarchy values in order to work out the query 
                    if (!TryGetQuery(ConnectionName, Hierarchies, UniqueNames, m_queriesByDim, out query))
                    {
                        query = CreateLookupQuery(ConnectionName, Hierarchies);
                        m_queriesByDim.Add(query);
                    }
                    query.AddRequest(UniqueNames, CellRef);
                }
            }
            else
            {
                //normal version where we can filter GetCellSet queries by connection.
                var cellsetKey = new LookupQuery.HashKeyByID(conn.Id, Hierarchies);
                LookupQuery query;
                if (!m_queries.TryGetValue(cellsetKey, out query))
                {
                    query = m_queries.GetOrAdd(cellsetKey, (k) => CreateLookupQuery(ConnectionName, Hierarchies));
                }
                query.AddRequest(UniqueNames, CellRef);
            }
            Workbook.AddTwoPassCell(caller.Worksheet, caller.Row, caller.Column, false);
        }

        /// <summary>
        /// Single-member form of CaptionsToUniqueNames; the member is treated as formula argument
        /// index 1, and an unresolved caption throws ArgumentException.
        /// </summary>
        private string CaptionToUniqueName(FormulaCell caller, string FunctionName, string ConnectionName, string Member)
        {
            string[] Hierarchies;
            return CaptionsToUniqueNames(caller, FunctionName, ConnectionName, new string[] { Member }, out Hierarchies)[0];
        }

        /// <summary>
        /// Member i is looked up as formula argument i+1, so the first member is argument 1. The
        /// first caption that cannot be resolved throws ArgumentException, and nothing is returned
        /// partly filled.
        /// </summary>
        private string[] CaptionsToUniqueNames(FormulaCell caller, string FunctionName, string ConnectionName, string[] Members, out string[] Hierarchies)
        {
            Hierarchies = new string[Members.Length];
            string[] UniqueNames = new string[Members.Length];

            for (int i = 0; i < Members.Length; i++)
            {
                ExcelCubeMember mem;
                if (!TryGetExcelCubeMember(caller, FunctionName, i + 1, ConnectionName, Members[i], out mem))
                {
                    throw new ArgumentException();
                }
                UniqueNames[i] = mem.UniqueName;
                Hierarchies[i] = mem.Hierarchy;
            }

            return UniqueNames;
        }

        /// <summary>
        /// Resolves a caption by one of three paths. If the caption is stored and unambiguous, the
        /// first stored member is used. If it is ambiguous, the raw argument text from the caller's
        /// formula is parsed: a string literal is resolved directly against the cube, and a cell or
        /// name reference goes through TryGetExcelCubeStoredItem. If the caption is not stored at
        /// all, it is tried as a member name or unique name through DataEngine, and any exception
        /// there means false.
        /// </summary>
        private bool TryGetExcelCubeMember(FormulaCell caller, string FunctionName, int ArgIndex, string ConnectionName, string Member, out ExcelCubeMember mem)
        {
            ConcurrentMemberCollection<ExcelCubeMember, string> PossibleMembers;
            if ((m_ExcelCubeMembers.TryGetValue(Member, out PossibleMembers)) && (PossibleMembers.Count > 0))
            {
                if ((PossibleMembers.AllTheSame) || (PossibleMembers.Count == 1))
                {
                    mem = PossibleMembers.First();
                    return true;
                }
                else
                {
                    // Gets the raw text of the argument at ArgIndex from the caller's formula; a
                    // literal keeps its surrounding double quotes, which is what the next test
                    // depends on.
                    string CalledRef = SSC.ParseFormulaLocalArgument(caller.Formula, FunctionName, ArgIndex);

                    if (!string.IsNullOrEmpty(CalledRef))
                    {
                        if ((CalledRef[0] == '"') && (CalledRef[CalledRef.Length - 1] == '"'))
                        {
                            //The member passed is a string literal.
                            string RawMember = CalledRef.Substring(1, CalledRef.Length - 2);
                            string MemberCaption = FixMemberCaption(RawMember);
                            Connection conn = this.Connections[ConnectionName];
                            string MemberUname = DataEngine.GetMemberProp(conn, MemberCaption, "MEMBER_UNIQUE_NAME");
                            string Hierarchy = DataEngine.GetMemberProp(conn, MemberCaption, "HIERARCHY_UNIQUE_NAME");
                            mem = new ExcelCubeMember(RawMember, MemberUname, Hierarchy, null, -1, -1);
                            return true;
                        }

                        // An empty argument text skips both checks, and the method returns false.
                        if (TryGetExcelCubeStoredItem(PossibleMembers, caller, CalledRef, out mem))
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                //if the string isn't found then have a punt to see if it's an actual memberproperty or an uniquename
                try
                {
                    Connection conn = this.Connections[ConnectionName];
                    // Adds brackets only when there is no leading '[': "Sales" becomes "[Sales]",
                    // while "[Geo].[Paris]" passes through unchanged.
                    if (!Member.StartsWith("["))
                    {
                        Member = "[" + Member + "]";
                    }
                    string MemberUname = DataEngine.GetMemberProp(conn, Member, "MEMBER_UNIQUE_NAME");
                    string Hierarchy = DataEngine.GetMemberProp(conn, Member, "HIERARCHY_UNIQUE_NAME");
                    mem = new ExcelCubeMember(Member, MemberUname, Hierarchy, null, -1, -1);
                    return true;
                }
                catch (Exception) { }
            }
            mem = null;
            return false;
        }

        /// <summary>
        /// Works like TryGetExcelCubeMember, with two differences. An ambiguous caption passed as a
        /// string literal is not resolved and gives false. A caption that was never stored has no
        /// DataEngine fallback.
        /// </summary>
        private bool TryGetExcelCubeSet(FormulaCell caller, string FunctionName, int ArgIndex, string SetCaption, out ExcelCubeSet Set)
        {
            ConcurrentMemberCollection<ExcelCubeSet, string[]> PossibleSets;
            if ((m_ExcelCubeSets.TryGetValue(SetCaption, out PossibleSets)) && (PossibleSets.Count > 0))
            {
                if ((PossibleSets.AllTheSame) || (PossibleSets.Count == 1))
                {
                    Set = PossibleSets.First();
                    return true;
                }
                else
                {
                    string CalledRef = SSC.ParseFormulaLocalArgument(caller.Formula, FunctionName, ArgIndex);
                    if (!string.IsNullOrEmpty(CalledRef))
                    {
                        if ((CalledRef[0] != '"') || (CalledRef[CalledRef.Length - 1] != '"'))
                        {
                            if (TryGetExcelCubeStoredItem(PossibleSets, caller, CalledRef, out Set))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            Set = null;
            return false;
        }

        /// <summary>
        /// Picks the stored item that a formula argument points to. The reference is normalised by
        /// dropping '$' and upper-casing, so "$b$3" becomes "B3". Items are compared as
        /// ColumnLetter(column) followed by row+1, so stored rows are zero-based. When no reference
        /// matches and the collection is not empty, the first stored item is returned.
        /// </summary>
        private bool TryGetExcelCubeStoredItem<T, TMatch>(ConcurrentMemberCollection<T, TMatch> PossibleItems, FormulaCell caller, string Arg, out T Item)
            where T : IExcelCubeStoredItem
        {
            string CalledRef = Arg.Replace("$", "").ToUpper();
            int ExclamationIndex = Arg.IndexOf('!');
            if (ExclamationIndex == -1)
            {
                //On the same sheet
                foreach (T item in PossibleItems)
                {
                    // The caller's own cell is skipped, so a formula never resolves to the item it
                    // stored itself.
                    if ((item.Worksheet == caller.Worksheet) && (item.Column == caller.Column) && (item.Row == caller.Row))
                    {
                        continue;
                    }
                    if (item.Worksheet != caller.Worksheet)
                    {
                        continue;
                    }
                    if (CalledRef != (SpreadsheetCommon.ColumnLetter(item.Column) + (item.Row + 1)))
                    {
                        continue;
                    }
                    Item = item;
                    return true;
                }
                //Else tries named ranges
                PopulateNamedRangesCopy();
                foreach (NamedRange namedRange in m_NamedRangesCopy)
                {
                    foreach (T item in PossibleItems)
                    {
                        if ((namedRange.Worksheet == item.Worksheet) && (namedRange.Column == item.Column) && (namedRange.Row == item.Row))
                        {
                            Regex ExcelPlaceholderRegex = MakeRegEx(namedRange, SSC.ListSeparator);

                            if (ExcelPlaceholderRegex.IsMatch(caller.Formula))
                            {
                                Item = item;
                                return true;
                            }
                        }
                    }
                }
            }
            else
            {
                //Does have file and or worksheet as well.
                string WorkSheetName = CalledRef.Substring(0, ExclamationIndex);
                // A sheet-qualified reference such as "'SALES DATA'!B3" is split into the sheet
                // name "SALES DATA" and the cell "B3". The outer quotes are stripped and doubled
                // single quotes are collapsed; both sides are compared upper-cased.
                CalledRef = CalledRef.Substring(ExclamationIndex + 1);
                if (WorkSheetName[0] == '\'')
                {
                    WorkSheetName = WorkSheetName.Substring(1, WorkSheetName.Length - 2).Replace("''", "'");
                }
                foreach (T item in PossibleItems)
                {
                    if (item.Worksheet.ToUpper() != WorkSheetName)
                    {
                        continue;
                    }
                    if (CalledRef != (SpreadsheetCommon.ColumnLetter(item.Column) + (item.Row + 1)))
                    {
                        continue;
                    }
                    Item = item;
                    return true;
                }
            }

            // When no reference matched, the first stored item is returned, so an ambiguous
            // caption still resolves to some value.
            if (PossibleItems.Count > 0)
            {
                Item = PossibleItems.First();
                return true;
            }
            Item = default(T);
            return false;
        }

        /// <summary>
        /// Resolves the captions only to obtain their hierarchies, and to throw if any caption is
        /// unknown. The unique names are discarded, and the original caption array is passed on to
        /// the lower-level TryGetValue.
        /// </summary>
        public LookupReturnTypes TryGetValue(FormulaCell caller, string functionName, string ConnectionName, string[] Members, out double? Value, out string Text)
        {
            string[] Hierarchies;
            CaptionsToUniqueNames(caller, functionName, ConnectionName, Members, out Hierarchies);

            return TryGetValue(caller, Connections[ConnectionName].Id, Hierarchies, Members, false, out Value, out Text);
        }

        /// <summary>
        /// Normalises the hierarchy name with FixHierName before reading DEFAULT_MEMBER, so that
        /// names in differing forms reach DataEngine in one form.
        /// </summary>
        private String GetDefaultMember(int ConnectionID, string Hierarchy)
        {
            var conn = this.Connections[ConnectionID];
            string hierarchy = FixHierName(conn, Hierarchy);
            return DataEngine.GetHierProp(conn, hierarchy, "DEFAULT_MEMBER");
        }

        /// <summary>
        /// Returns null for an empty name; otherwise the name is normalised with FixHierName before
        /// the property is read.
        /// </summary>
        public virtual string GetHierProp(int ConnectionID, string UniqueName, string Prop)
        {
            if (string.IsNullOrEmpty(UniqueName))
                return null;
            Connection conn = this.Connections[ConnectionID];
            return DataEngine.GetHierProp(conn, FixHierName(conn, UniqueName), Prop);
        }

        /// <summary>
        /// Keeps only the dimensions whose lower-cased DIMENSION_TYPE equals the type string
        /// derived from role. These are ordered by DIMENSION_UNIQUE_NAME, so the result order is
        /// stable, and each is mapped to its DEFAULT_HIERARCHY.
        /// </summary>
        public virtual List<string> GetHierarchiesForRole(int connectionID, string role)
        {
            Connection conn = this.Connections[connectionID];
            var dims = DataEngine.GetDimensions(conn)
                    .Where(d => d["DIMENSION_TYPE"].ToLower() 
                                == TalmeVio.Data.Properties.Dimension.Types.GetType(role).ToString())
                    .OrderBy(d => d["DIMENSION_UNIQUE_NAME"])
                    .Select(d => d["DEFAULT_HIERARCHY"])
                    .ToList();

            return dims;
        }

        /// <summary>
        /// Normalises the hierarchy, strips the grid prefix from the name, and resolves the member
        /// within that hierarchy; the result, held in OwnerHierarchy, is what DataEngine is asked
        /// about. Caption and unique name are read directly. Any other property is looked up in the
        /// full property map: first the exact key, then the upper-case key, then a case-insensitive
        /// scan, with null values returned as "". A property missing from the member but defined
        /// for the hierarchy gives ""; anything else throws MetadataException.
        /// </summary>
        public string GetMemberProp(FormulaCell caller, int ConnectionID, string Hierarchy, string UniqueName, string Prop)
        {
            if (string.IsNullOrEmpty(UniqueName))
                return null;
            Connection conn = this.Connections[ConnectionID];
            string TargetHierarchy = FixHierName(conn, Hierarchy);
            string RawMember = RemoveGridPrefix(UniqueName);
            string OwnerHierarchy = CaptionToUniqueName(caller, ConnectionID, TargetHierarchy, RawMember);

            if ((Prop == "MEMBER_CAPTION") || (Prop == "MEMBER_UNIQUE_NAME"))
            {
                return DataEngine.GetMemberProp(conn, OwnerHierarchy, Prop);
            }
            else
            {
                Dictionary<string, string> props = DataEngine.GetMemberProps(conn, OwnerHierarchy);
                string val;
                if (props.TryGetValue(Prop, out val) || props.TryGetValue(Prop.ToUpper(), out val))
                {
                    return val ?? "";
                }
                if (props.Any(MemClo => String.Equals(MemClo.Key, Prop, StringComparison.CurrentCultureIgnoreCase)))
                {
                    return props.First(MemClo => String.Equals(MemClo.Key, Prop, StringComparison.CurrentCultureIgnoreCase)).Value ?? "";
                }
                else if (DataEngine.GetMemberPropertiesByHierarchy(conn, TargetHierarchy, true, false)
                           .Any(Prd => String.Equals(Prd["PROPERTY_NAME"], Prop, StringComparison.CurrentCultureIgnoreCase)))
                {
                    return "";
                }
                throw new Data.Access.MetadataException("Invalid Member Property.");
            }
        }

        /// <summary>
        /// Returns null for an empty KPI name; otherwise the property is read as given, with no
        /// name normalisation.
        /// </summary>
        public string GetKpiProp(int ConnectionID, string Kpi, string Prop)
        {
            if (string.IsNullOrEmpty(Kpi))
                return null;
            Connection conn = this.Connections[ConnectionID];
            return DataEngine.GetKpiProp(conn, Kpi, Prop);
        }

        public DateTime GetLastCubeUpdate(int connectionId)
        {
            DateTime returnVal;

            // The value is parsed with the invariant culture, and the result of TryParse is
            // ignored. A missing or unparsable value therefore returns DateTime.MinValue.
            DateTime.TryParse(this.DataEngine.GetCubeProp(Connections[connectionId], "LAST_DATA_UPDATE"), CultureInfo.InvariantCulture, DateTimeStyles.None, out returnVal);

            return returnVal;
        }


        /**
         * @brief Convert a unique to a caption.
         * 
         * @param ConnectionID The Connection ID to use
         * @param UniqueName The member unique name
         * 
         * @return The caption of the member.
         */
        private string UniqueNameToCaption(int ConnectionID, string UniqueName)
        {
            // Format 0 falls to the default branch and returns the plain MEMBER_CAPTION.
            return UniqueNameToCaption(ConnectionID, UniqueName, 0);
        }

        /**
         * @brief Convert a unique to a caption.
         * 
         * @param ConnectionID The Connection ID to use
         * @param UniqueName The member unique name
         * @param Format The formatting to use
         * 
         * @return The caption of the member.
         */
        private string UniqueNameToCaption(int ConnectionID, string UniqueName, int Format)
        {
            // Format 1 appends the caption of the immediate parent, for example "Paris (France)".
            // Format 2 appends the whole ancestor path, top-most first and joined with "..".
            // Format 3 returns the unique name, and any other value returns the caption. A member
            // without a parent gets no parentheses in formats 1 and 2.
            Connection conn = this.Connections[ConnectionID];
            string Caption;
            switch (Format)
            {
                case 1:
                    string ParentCaption;
                    string Parent;
                    Caption = DataEngine.GetMemberProp(conn, UniqueName, "MEMBER_CAPTION");
                    Parent = DataEngine.GetMemberProp(conn, UniqueName, "PARENT_UNIQUE_NAME");
                    if (string.IsNullOrEmpty(Parent))
                    {
                        return Caption;
                    }
                    else
                    {
                        ParentCaption = DataEngine.GetMemberProp(conn, Parent, "MEMBER_CAPTION");
                        return Caption + " (" + ParentCaption + ")";
                    }

                case 2:
                    Caption = DataEngine.GetMemberProp(conn, UniqueName, "MEMBER_CAPTION");
                    Parent = DataEngine.GetMemberProp(conn, UniqueName, "PARENT_UNIQUE_NAME");

                    if (string.IsNullOrEmpty(Parent))
                    {
                        return Caption;
                    }
                    else
                    {
                        string SubSetNamePath = "";
                        string SetNamePath = "";
                        // Each step prepends the next ancestor. For Paris under France under
                        // Europe, the first pass gives "France" and the second gives
                        // "Europe..France", so the result is "Paris (Europe..France)". Each
                        // ancestor costs two DataEngine calls.
                        while (!string.IsNullOrEmpty(Parent))
                        {
                            string ParentMem = DataEngine.GetMemberProp(conn, Parent, "MEMBER_CAPTION");
                            Parent = DataEngine.GetMemberProp(conn, Parent, "PARENT_UNIQUE_NAME");
                            SubSetNamePath = ParentMem + SetNamePath + SubSetNamePath;
                            SetNamePath = "..";
                        }
                        return Caption + " (" + SubSetNamePath + ")";
                    }

                case 3:
                    return DataEngine.GetMemberProp(conn, UniqueName, "MEMBER_UNIQUE_NAME");

                default:
                    return DataEngine.GetMemberProp(conn, UniqueName, "MEMBER_CAPTION");
            }
        }
    }
}
