/*
 * Turns report definitions and related settings into MDX text. The outputs are SELECT queries with
 * axes and a WHERE slicer, single sets and fragments, drillthrough statements, writeback UPDATE
 * CUBE statements, session calculation scripts, global cube definitions, variable clauses and
 * time-calculation templates. Instance methods get a Query from CreateQuery, which copies
 * EnableRegisteringWithClause, forwards the query's CalculationsCreated event and records it as
 * the query Cancel reaches. Static helpers build trees of set-function objects whose InnerSet,
 * Set1 and Set2 slots nest non-empty, paging, exclusion, rank/filter, drill-down and cross-join
 * steps, and the query renders the final string. The cross-join builders set
 * query.State.Generation flags and lists while they work and reset them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MetadataException = TalmeVio.Data.Access.MetadataException;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.OfflineCubeExport;
using TalmeVio.Data.ReportDefinition;
using LevelTypes = TalmeVio.Data.Properties.Level.Types;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
    /// <summary>
    /// Keeps one data accessor for metadata, report building and provider capability checks, plus
    /// the most recent query it created. Disposing it only drops that query reference.
    /// </summary>
    internal class MdxGenerator : IDisposable
    {
        #region Constructor and Fields

        /// <summary>
        /// Data accessor used for all metadata property lookups, BuildReport/InitDimension and
        /// GetProviderSupportsProp checks; every Query made by CreateQuery receives it too.
        /// </summary>
        readonly DataAccessorBase _de;
        /// <summary>
        /// Last query produced by CreateQuery, kept only so Cancel can forward to it. It is null
        /// before the first query is created and after Dispose.
        /// </summary>
        Query _currentQuery = null;
        bool disposedValue;

        /// <summary>
        /// Copied into each Query at the moment CreateQuery builds it, so changing it afterwards
        /// does not affect a query that already exists.
        /// </summary>
        public bool EnableRegisteringWithClause { get; set; } = true;

        public MdxGenerator(DataAccessorBase de)
        {
            this._de = de;
        }

        #endregion // "Constructor and Fields"

        #region Normal Reports

        /// <summary>
        /// Uses MdxOptions.Default, then follows the same path as the two-argument overload.
        /// </summary>
        public string GenerateMdx(Report rep)
        {
            return GenerateMdx(rep, MdxOptions.Default);
        }

        /// <summary>
        /// Builds a fresh tracked query for the report and lets the three-argument overload fill
        /// its axes and WHERE clause.
        /// </summary>
        public string GenerateMdx(Report rep, MdxOptions options)
        {
            var query = this.CreateQuery(this._de, rep);

            return GenerateMdx(rep, options, query);
        }

        /// <summary>
        /// Same as GenerateMdx but renders through a QueryAxesSizes object instead of a normal
        /// Query.
        /// </summary>
        public string GenerateMdxForAxisSizes(Report rep)
        {
            return GenerateMdxForAxisSizes(rep, MdxOptions.Default);
        }

        /// <summary>
        /// The QueryAxesSizes instance is constructed directly rather than through CreateQuery. As
        /// a result it does not become the query Cancel reaches, its CalculationsCreated event is
        /// not forwarded, and EnableRegisteringWithClause is not copied into it.
        /// </summary>
        public string GenerateMdxForAxisSizes(Report rep, MdxOptions options)
        {
            var query = new QueryAxesSizes(this._de, rep);
            return GenerateMdx(rep, options, query);
        }

        /// <summary>
        /// Shared body for report queries. It adds every query axis in Axis.QueryAxes order to the
        /// given query and then sets the WHERE clause from the Filters axis. The flag below is a
        /// bit test: the default measure is placed in the slicer unless options contains
        /// NoDefaultMeasureInWhereClause.
        /// </summary>
        internal string GenerateMdx(Report rep, MdxOptions options, Query query)
        {
            var InsertDefMeasureInSlicers = ((options & MdxOptions.NoDefaultMeasureInWhereClause) != MdxOptions.NoDefaultMeasureInWhereClause);
            var inctuples = rep.IncludeSlicersInTuples;

            // Custom MDX Reports
            var mdxOver = rep.MdxOverride;
            // A non-empty report-level MDX override bypasses all axis building. The text is split
            // into WITH and SELECT parts, and the Connection/CustomInstruction overload prepends
            // session calculations and appends variables to it.
            if (!string.IsNullOrEmpty(mdxOver))
            {
                var si = CreateSelectInstruction(mdxOver);
                return GenerateMdx(rep.Connection, si);
            }

            // Normal MDX Reports
            foreach (var axi in Axis.QueryAxes)
            {
                var ax = rep.Axes[axi];
                var asc = GetSelectClause(query, ax, inctuples);
                query.AddAxis(ax, asc);
            }

            // Filters axis becomes the WHERE clause with the keyword included;
            // InsertDefMeasureInSlicers decides whether measures are always written there.
            var wax = rep.Axes[Axes.Filters];
            query.SetWhere(wax, GetWhereClause(query, wax, InsertDefMeasureInSlicers, true));

            // Rendering happens only here, after every axis and the slicer have been attached to
            // the query.
            return query.GetMdx();
        }

        #endregion // "Normal Reports"

        #region Other MDX Generation

        /// <summary>
        /// Renders the set for one hierarchy's member selections. BuildReport supplies a report
        /// bound to the connection, so the MemberSet can use the query's naming and provider
        /// settings without a real report.
        /// </summary>
        public string GenerateMdx(Connection conn, string Hierarchy, MemberSelectionCollection Selections)
        {
            var rep = this._de.BuildReport(conn);
            var Query = CreateQuery(this._de, rep);  // Use Query's MdxSet creation
            var dim = this._de.InitDimension(conn, Hierarchy);
            var HSet = new MemberSet(Query)
            {
                Dimension = dim,
                MemberSelections = Selections
            };
            return HSet.Mdx;
        }

        /// <summary>
        /// Builds a list of tuples by walking all member sequences in lockstep, one tuple per
        /// position. For example, sequences [A,B] and [X,Y,Z] give tuples (A,X) and (B,Y); the
        /// third step stops because the first sequence is exhausted. Entries whose MemberType is
        /// not Member are left out of their tuple, so tuples can be shorter than the number of
        /// sequences.
        /// </summary>
        internal string GenerateMdx(Connection Conn, IEnumerable<IEnumerable<MemberInfo>> Members)
        {
            var rep = this._de.BuildReport(Conn);
            var Query = CreateQuery(this._de, rep);  // Use Query's MdxSet creation
            var sl = new SetList(Query);

            var enublelist = Members.Select(h => h.GetEnumerator()).ToArray();

            // All stops calling MoveNext at the first enumerator that returns false, so the loop
            // ends as soon as the shortest sequence is exhausted.
            while (enublelist.All(e => e.MoveNext()))
            {
                var UniqueMembers = enublelist.Select(e => new
                {
                    e,
                    mem = e.Current
                })
                .Where(a => a.mem.MemberType == MemberInfo.MemberTypes.Member)
                .Select(a => a.mem.UniqueName)
                .ToList();

                var functions = new MemberListTuple(Query);
                functions.Members = UniqueMembers;
                sl.Sets.Add(functions);
            }

            return sl.Mdx;
        }

        /// <summary>
        /// Renders just one axis. The Filters axis yields a WHERE fragment without the WHERE
        /// keyword and without forcing measures; any other axis yields its select set. The axis's
        /// own report is used when the axis is attached to one, otherwise a fresh report is built
        /// for the connection.
        /// </summary>
        internal string GenerateMdx(Connection Conn, Axis Axis, bool ForceNonEmptyOff)
        {
            var rep = Axis.Axes?.Report ?? this._de.BuildReport(Conn);
            var query = CreateQuery(this._de, rep);
            var WriteSlicers = rep.IncludeSlicersInTuples;
            var OrigNonEmpty = Axis.NonEmpty;
            // NonEmpty is switched off on the caller's Axis object itself, so the finally block
            // restores the original value even when clause building throws.
            try
            {
                // Temporarily set NonEmpty off
                if (ForceNonEmptyOff)
                {
                    Axis.NonEmpty = false;
                }

                if (Axis.ID == Axes.Filters)
                {
                    var wc = GetWhereClause(query, Axis, false, false);
                    return wc.Mdx;
                }
                else
                {
                    var sel = GetSelectClause(query, Axis, WriteSlicers);
                    return sel.Mdx;
                }
            }
            finally
            {
                Axis.NonEmpty = OrigNonEmpty;
            }
        }

        /// <summary>
        /// Uses the report the dimension belongs to, if it is attached to an axis, so report-level
        /// options such as slicers in tuples apply; otherwise it falls back to a fresh report.
        /// </summary>
        internal string GenerateMdx(Connection Conn, Dimension Hierarchy)
        {
            var rep = Hierarchy.Dimensions?.Axis.Axes?.Report ?? this._de.BuildReport(Conn);
            var Query = CreateQuery(this._de, rep);
            return GenerateMdx(Query, Hierarchy);
        }

        /// <summary>
        /// Renders one dimension's clause without adding drilled members. Calculated members are
        /// excluded only when the dimension's axis asks for it, and a detached dimension (no
        /// Dimensions owner) always keeps them.
        /// </summary>
        internal static string GenerateMdx(Query Query, Dimension Hierarchy)
        {
            var ExcludeCalcMembers = false;
            if (Hierarchy.Dimensions?.Axis.ExcludeCalcMembers == true)
            {
                ExcludeCalcMembers = true;
            }

            var r = Query.Report;
            var dimc = GetDimensionClause(
                Query,
                Hierarchy, false, ExcludeCalcMembers, r.IncludeSlicersInTuples);
            return dimc.Mdx;
        }

        /// <summary>
        /// Delegates calculated-member rendering to CustomMdxGenerator, giving it a tracked query
        /// on a fresh report so any WITH members it registers go through this generator's query.
        /// </summary>
        internal string GenerateMdx(Connection Conn, CalculatedMember Calculation)
        {
            var rep = this._de.BuildReport(Conn);
            var Query = CreateQuery(this._de, rep);  // Use Query's MdxSet creation
            var CustomMdx = CustomMdxGenerator.GenerateMdx(Query, Calculation);
            return CustomMdx;
        }

        /// <summary>
        /// Returns null rather than an empty string when there are no alias properties to add;
        /// otherwise the unique names are joined with ", ".
        /// </summary>
        public static string GenerateMemberPropertiesForAliases(DataAccessorBase de, Connection conn, List<string> hierarchies, ICollection<string> writtenMemberProperties)
        {
            var props = GetMemberPropertiesForAliases(de, conn, hierarchies, writtenMemberProperties);
            if (props == null || props.Count == 0)
            {
                return null;
            }

            return props.Join(", ");
        }

        /// <summary>
        /// Lists member property unique names needed to show level-based aliases for the given
        /// hierarchies. It returns an empty list when no hierarchies are given or the connection
        /// has no SchemaAliasByLevel alias for the Members schema. Names already in
        /// writtenMemberProperties, or added earlier in this call, are skipped, so each name
        /// appears once. The caller's collection is copied into a local set and never modified.
        /// </summary>
        public static List<string> GetMemberPropertiesForAliases(
            DataAccessorBase de,
            Connection conn,
            List<string> hierarchies,
            ICollection<string> writtenMemberProperties)
        {
            var props = new List<string>();
            if (hierarchies.Count == 0 || !de.Aliases.TryGetAliases(conn, Schemas.Members, out SchemaAlias alias) || alias == null || !(alias is SchemaAliasByLevel))
            {
                return props;
            }

            var schemaAliases = writtenMemberProperties == null
                ? new HashSet<string>()
                : new HashSet<string>(writtenMemberProperties);

            var schemaAliasByLevel = (SchemaAliasByLevel)alias;
            // First pass: the fixed alias properties. Each entry maps a level (the key) to a
            // property unique name (the value).
            foreach (var propA in schemaAliasByLevel.AliasPropertiesUniqueNames)
            {
                if (schemaAliases.Contains(propA.Value))
                {
                    continue;
                }

                // A null key applies to every hierarchy. Otherwise the level's
                // HIERARCHY_UNIQUE_NAME must be among the requested hierarchies.
                if (propA.Key == null || hierarchies.Contains(de.GetLevelProp(conn, propA.Key, "HIERARCHY_UNIQUE_NAME")))
                {
                    props.Add(propA.Value);
                    schemaAliases.Add(propA.Value);
                }
            }

            // Second pass: properties required by the alias generators. These are added for every
            // generator, whatever the requested hierarchies are.
            foreach (var p in schemaAliasByLevel.AliasPropertiesGenerators)
            {
                foreach (var rap in p.Value.GetRequiredProperties())
                {
                    string unm;
                    // System property names are used directly. Other names are first mapped to
                    // their PROPERTY_NAME for the level, and both kinds then go through
                    // GetMemberPropertyUniqueName.
                    if (MemberProperty.IsSystemProperty(rap))
                    {
                        unm = rap;
                    }
                    else
                    {
                        unm = de.GetMemberPropertyProp(conn, p.Key, rap, "PROPERTY_NAME");
                    }

                    unm = de.GetMemberPropertyUniqueName(conn, p.Key, unm);

                    if (!schemaAliases.Contains(unm))
                    {
                        props.Add(unm);
                        schemaAliases.Add(unm);
                    }
                }
            }

            return props;
        }

        /// <summary>
        /// Dispatches on calc.Type. The Script case ignores CreateDrop and SessionSyntax because
        /// script text is only wrapped, and any other type throws NotImplementedException.
        /// </summary>
        public static string GenerateMdxScript(DataAccessorBase de, Connection conn, ISessionCalculation calc, bool CreateDrop = false, bool SessionSyntax = true)
        {
            switch (calc.Type)
            {
                case SessionCalculationType.Member:
                    return GenerateMdxScript(de, conn, (SessionMember)calc, CreateDrop, SessionSyntax);

                case SessionCalculationType.Set:
                    return GenerateMdxScript(de, conn, (SessionSet)calc, CreateDrop, SessionSyntax);

                case SessionCalculationType.Script:
                    return GenerateMdxScript(de, conn, (SessionScript)calc);

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Builds a calculated member statement. With SessionSyntax, the name is qualified by the
        /// cube and prefixed by CREATE or DROP. Without it, the keyword is null, which concatenates
        /// as empty, so the text starts with " MEMBER" and fits inside a WITH clause, as
        /// WriteWithCalculations uses it. For example, CreateDrop true with SessionSyntax true
        /// gives "DROP MEMBER " followed by the unique name and nothing else.
        /// </summary>
        public static string GenerateMdxScript(DataAccessorBase de, Connection conn, SessionMember script, bool CreateDrop = false, bool SessionSyntax = true)
        {
            var uname = SessionSyntax
                ? script.GetCalculatedUniqueName(Query.GetCubeName(conn))
                : script.GetCubelessCalculatedUniqueName();

            var createdrop = SessionSyntax
                ? CreateDrop ? "DROP" : "CREATE"
                : null;

            string mdx;
            if (CreateDrop)
            {
                mdx = createdrop + " MEMBER " + uname;
            }
            else
            {
                // Both provider flags are read per call. The first decides whether the expression
                // is quoted, the second whether measure group and display folder properties may be
                // written.
                var noapos = de.GetProviderSupportsProp(conn, "NOAPOSTROPHEINWITHCLAUSE");
                var advanced = de.GetProviderSupportsProp(conn, "SUPPORTSCALCULATEDMEASUREGROUPSANDFOLDERS");
                var createScript = WrapMdxCommand(script.Expression, noapos);
                // SOLVE_ORDER is always written. FORMAT_STRING and SCOPE_ISOLATION are written
                // only when set, and VISIBLE = 0 only when the member is hidden.
                mdx = createdrop + " MEMBER " + uname + " AS " + createScript
                    + (String.IsNullOrEmpty(script.FormatString) ? "" : ", FORMAT_STRING = '" + script.FormatString + "'")
                    + (script.Visible ? "" : ", VISIBLE = 0")
                    + ", SOLVE_ORDER = " + script.SolveOrder.ToString()
                    + (string.IsNullOrEmpty(script.ScopeIsolation) ? "" : ", SCOPE_ISOLATION = " + script.ScopeIsolation);
                if (advanced)
                {
                    mdx +=
                        (String.IsNullOrEmpty(script.AssociatedMeasureGroup) ? "" : ", ASSOCIATED_MEASURE_GROUP = '" + script.AssociatedMeasureGroup + "'")
                        + (String.IsNullOrEmpty(script.DisplayFolder) ? "" : ", DISPLAY_FOLDER = '" + script.DisplayFolder + "'");
                }
            }

            return mdx;
        }

        /// <summary>
        /// Builds a named set statement the same way as the member overload. HIDDEN and DYNAMIC
        /// prefixes go before SET, and DISPLAY_FOLDER is added when set, without any provider
        /// check. Without session syntax the text starts with a single space before SET.
        /// </summary>
        public static string GenerateMdxScript(DataAccessorBase de, Connection conn, SessionSet script, bool CreateDrop = false, bool SessionSyntax = true)
        {
            var uname = SessionSyntax
                ? script.GetCalculatedUniqueName(Query.GetCubeName(conn))
                : script.GetCubelessCalculatedUniqueName();
            var createdrop = SessionSyntax
                ? CreateDrop ? "DROP" : "CREATE"
                : null;

            if (CreateDrop)
            {
                return createdrop + " SET " + uname;
            }
            var noapos = de.GetProviderSupportsProp(conn, "NOAPOSTROPHEINWITHCLAUSE");
            var createScript = WrapMdxCommand(script.Expression, noapos);
            var mdx = createdrop + " " +
                (script.Visible ? "" : "HIDDEN ") +
                (script.Dynamic ? "DYNAMIC " : "") +
                "SET " + uname + " AS " + createScript +
                (String.IsNullOrEmpty(script.DisplayFolder) ? "" : ", DISPLAY_FOLDER = '" + script.DisplayFolder + "'");

            return mdx;
        }

        /// <summary>
        /// Session scripts have no name or properties. The result is just the expression, quoted or
        /// not depending on the provider flag.
        /// </summary>
        public static string GenerateMdxScript(DataAccessorBase de, Connection conn, SessionScript script)
        {
            var noapos = de.GetProviderSupportsProp(conn, "NOAPOSTROPHEINWITHCLAUSE");
            var mdx = WrapMdxCommand(script.Expression, noapos);
            return mdx;
        }

        /// <summary>
        /// When the provider accepts unquoted WITH expressions the text is returned unchanged.
        /// Otherwise it is wrapped in single quotes with inner quotes doubled, so a'b becomes
        /// 'a''b'.
        /// </summary>
        internal static string WrapMdxCommand(string Expression, bool SupportsNoApos)
        {
            if (SupportsNoApos)
            {
                return Expression;
            }
            else
            {
                return '\'' + Expression.Replace("'", "''") + '\'';
            }
        }

        /// <summary>
        /// Always quotes, doubling embedded single quotes, so it's becomes 'it''s'.
        /// </summary>
        internal static string EscapeString(string str)
        {
            return '\''
                + str.Replace("'", "''")
                + '\'';
        }

        #endregion // "Other MDX Generation"

        #region Drillthrough

        /// <summary>
        /// Validates the report's filters before building anything, so a report with multi-member
        /// slicers throws before any MDX is produced.
        /// </summary>
        internal string GenerateDrillthroughMdx(Report rep, int? MaxRows, ref RowsetReaderHandler Handler)
        {
            var Query = CreateQuery(this._de, rep);
            CheckValidForDrillthrough(Query);
            return GenerateDrillthroughMdx(Query, MaxRows, ref Handler);
        }

        /// <summary>
        /// Drillthrough text is the normal SELECT with a prefix and a RETURN-style suffix. Report
        /// slicers are not injected into axis tuples, while the WHERE clause always includes
        /// measures and the keyword. With MaxRows 500 the prefix is "Drillthrough MaxRows 500 ";
        /// with no value it is "Drillthrough ".
        /// </summary>
        static string GenerateDrillthroughMdx(Query Query, int? MaxRows, ref RowsetReaderHandler Handler)
        {
            // A drillthrough may have no axes at all, only a slicer.
            Query.AllowNoAxes = true;
            string MaxRowsClause = (MaxRows.HasValue ? "MaxRows " + MaxRows + " " : "");
            var drillthrough = "Drillthrough " + MaxRowsClause;

            var slicers = Query.Report.Axes[Axes.Filters];
            foreach (var axi in Axis.QueryAxes)
            {
                var ax = Query.Report.Axes[axi];
                var asc = GetSelectClause(Query, ax, false);
                Query.AddAxis(ax, asc);
            }

            Query.SetWhere(slicers, GetWhereClause(Query, slicers, true, true));

            var returnClause = new DrillthroughReturnClause(Query);
            var returnText = returnClause.Mdx;
            var mdxText = drillthrough + Query.GetMdx() + " " + returnText;
            // When the return clause renames columns, the caller's handler is wrapped so rowset
            // columns get those captions; the ref parameter hands the wrapper back to the caller.
            if (returnClause.Captions != null)
            {
                var NewHandler = new ColumnRenamingRowsetReaderHandler(Handler, returnClause.Captions);
                Handler = NewHandler;
            }

            return mdxText;
        }

        /// <summary>
        /// Builds a minimal report holding only the connection and the resultset definition, since
        /// the return clause depends on nothing else.
        /// </summary>
        public string GenerateDrillthroughReturnClauseMdx(Connection conn, TalmeVio.Data.ReportDefinition.Drillthrough.ResultsetDefinition definition)
        {
            var rep = new Report { Connection = conn, Drillthrough = definition };
            var Query = CreateQuery(this._de, rep);
            var returnClause = new DrillthroughReturnClause(Query);
            var returnText = returnClause.Mdx;
            return returnText;
        }

        #endregion // "Drillthrough"

        #region Writeback

        /// <summary>
        /// Convenience overload for one write. It takes the first generated statement, which is
        /// also the only one for a single write.
        /// </summary>
        public static string GenerateWritebackMdx(DataAccessorBase de, Connection Conn, ValueTuple Write, WritebackOptions options)
        {
            var Writes = new List<ValueTuple>();
            Writes.Add(Write);
            return GenerateWritebackMdx(de, Conn, Writes, options)[0];
        }

        /// <summary>
        /// Emits one UPDATE CUBE statement per write unless batching is requested and the server is
        /// not AS2008, in which case all writes share one statement. For example, three writes with
        /// UseBatches false produce three statements.
        /// </summary>
        public static string[] GenerateWritebackMdx(DataAccessorBase de, Connection Conn, IEnumerable<ValueTuple> Writes, WritebackOptions options)
        {
            var Statements = new List<string>();

            if (!options.UseBatches || de.GetServerType(Conn) == ServerTypes.AS2008)
            {
                foreach (var write in Writes)
                {
                    Statements.Add(GenerateWritebackMdxStatement(de, Conn, new[] { write }));
                }
            }
            else
            {
                Statements.Add(GenerateWritebackMdxStatement(de, Conn, Writes));
            }
            return Statements.ToArray();
        }

        /// <summary>
        /// Writes after the first are separated by ", " inside the single SET list that follows the
        /// shared UPDATE CUBE header.
        /// </summary>
        static string GenerateWritebackMdxStatement(DataAccessorBase de, Connection Conn, IEnumerable<ValueTuple> Writes)
        {
            var st = de.GetServerType(Conn);
            var sb = new StringBuilder();
            AppendWritebackStart(sb, Conn);
            var sep = "";
            foreach (var write in Writes)
            {
                sb.Append(sep);
                AppendWritebackStatement(st, sb, write);
                sep = ", ";
            }
            return sb.ToString();
        }

        static void AppendWritebackStart(StringBuilder sb, Connection Conn)
        {
            // The cube name comes from the connection and is placed in square brackets.
            sb.Append("UPDATE CUBE [" + Query.GetCubeName(Conn) + "] SET ");
        }

        /// <summary>
        /// Renders one assignment: the tuple members joined by commas inside parentheses, then the
        /// value, the allocation method and the weight clause, each preceded by a space. For tuple
        /// [A],[B], value 5 and NO_ALLOCATION, the result is "([A],[B]) = 5 USE_EQUAL_ALLOCATION "
        /// with a trailing space from the empty weight clause.
        /// </summary>
        static void AppendWritebackStatement(ServerTypes st, StringBuilder sb, ValueTuple Write)
        {
            var s = "(";
            foreach (var tuple in Write.Tuple)
            {
                sb.Append(s + tuple);
                s = ",";
            }

            sb.Append(") = " + GetWritebackValueAsString(Write.NewValue) + " " + ConvertAllocationMethod(st, Write.AllocationMethod) + " " + ConvertWeightExpression(st, Write));
        }

        /// <summary>
        /// A null value is written as NULL, strings go through QuoteString in double quotes, and
        /// anything else uses the invariant culture, so 1.5 is always "1.5" whatever the thread
        /// culture.
        /// </summary>
        static string GetWritebackValueAsString(object value)
        {
            if (value == null)
            {
                return "NULL";
            }
            else if (value is string)
            {
                return QuoteString((string)value);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null for a server type without allocation support, which concatenates as empty.
        /// NO_ALLOCATION is rewritten to USE_EQUAL_ALLOCATION, and any other method name passes
        /// through unchanged.
        /// </summary>
        static string ConvertAllocationMethod(ServerTypes st, string AllocationMethod)
        {
            if (!ServerSupportsAllocationMethod(st))
            {
                return null;
            }
            if (AllocationMethod == "NO_ALLOCATION")
            {
                return "USE_EQUAL_ALLOCATION";
            }
            return AllocationMethod;
        }

        /// <summary>
        /// Only the ServerTypes.Essbase value is treated as lacking allocation methods; every other
        /// server type is allowed.
        /// </summary>
        static bool ServerSupportsAllocationMethod(ServerTypes st)
        {
            if (st == ServerTypes.Essbase)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A BY clause appears only for the two weighted allocation methods and only when a
        /// non-blank weight expression is present; every other case yields an empty string, or null
        /// for unsupported servers.
        /// </summary>
        static string ConvertWeightExpression(ServerTypes st, ValueTuple Write)
        {
            if (!ServerSupportsWeightExpression(st))
            {
                return null;
            }

            var sf = Write.AllocationMethod;

            if (sf == "USE_WEIGHTED_ALLOCATION"
                || sf == "USE_WEIGHTED_INCREMENT")
            {
                if (string.IsNullOrWhiteSpace(Write.WeightExpression))
                {
                    return string.Empty;
                }
                else
                {
                    return "BY " + Write.WeightExpression;
                }
            }

            return string.Empty;
        }

        static bool ServerSupportsWeightExpression(ServerTypes st)
        {
            if (st == ServerTypes.Essbase)
            {
                return false;
            }
            return true;
        }

        #endregion // "Writeback"

        /// <summary>
        /// Wraps an axis into a WHERE clause. The axis's UsingDimensionSelections flag decides
        /// whether its dimensions or its member sets feed it, never both.
        /// </summary>
        internal static WhereClause GetWhereClause(Query query, Axis axis, bool AlwaysIncludeMeasures, bool IncludeWhereKeyword)
        {
            var wc = new WhereClause(query)
            {
                AlwaysIncludeMeasures = AlwaysIncludeMeasures,
                IncludeWhereKeyword = IncludeWhereKeyword
            };

            if (axis.UsingDimensionSelections)
            {
                wc.Dimensions = axis.Dimensions;
            }
            else
            {
                wc.MemberSets = axis.MemberSets;
            }

            return wc;
        }

        /// <summary>
        /// An axis counts as selected when it has dimensions, member sets, or any MDX override
        /// object, even one whose value is an empty string.
        /// </summary>
        internal static bool AxisHasSelections(Axis axis)
        {
            return axis.Dimensions.Count > 0 || axis.MemberSets.Count > 0 || axis.MdxOverride != null;
        }

        /// <summary>
        /// Builds an axis set as a chain of wrappers. From outside in: NonEmpty (or a blank
        /// pass-through), optional paging Subset, optional exclusion of tuples, the axis
        /// rank/filter functions, and finally BlankFunc holding the dimension, cross-join or
        /// member-set content. It returns null for a missing or unselected axis. An axis MDX
        /// override returns right after it is placed in BlankFunc, so none of the outer wrappers
        /// are applied to it.
        /// </summary>
        internal static MdxSetFunction GetSelectClause(Query query, Axis axis, bool IncludeReportSlicers)
        {
            if (axis == null || !AxisHasSelections(axis))
            {
                return null;
            }

            var BlankFunc = new BlankFunction(query);
            MdxSetFunction NonEmptyFunc = null;

            // MDX Override Axis:
            if (axis.MdxOverride != null)
            {
                var overrideSet = axis.MdxOverride.Value;

                // Axis overrides can be null or an empty string. An empty axis creates empty MDX.
                if (String.IsNullOrEmpty(overrideSet))
                {
                    // An empty override still produces an axis, with an empty set, rather than
                    // dropping the axis.
                    BlankFunc.InnerSet = new EmptySet(query);
                }
                else
                {
                    BlankFunc.InnerSet = new StringFunction(query)
                    {
                        SetDefinition = overrideSet
                    };
                }

                return BlankFunc;
            }

            // OLAP Axis:
            if (axis.Dimensions.Count == 0)
            {
                BlankFunc.InnerSet = GetMemberSetsClause(query, axis, false, IncludeReportSlicers, true);
            }
            else
            {
                // One dimension needs no cross join. Two or more are combined either by nested
                // Generate calls or by plain CrossJoins, depending on
                // QueryGenerator.UseGenerateForCrossJoins.
                if (axis.Dimensions.Count == 1)
                {
                    var Dim = axis.Dimensions[0];
                    BlankFunc.InnerSet = GetDimensionClause(query, Dim, true, axis.ExcludeCalcMembers, IncludeReportSlicers);
                }
                else
                {
                    if (QueryGenerator.UseGenerateForCrossJoins(axis))
                    {
                        AddGenerateAndCrossJoinClause(query, axis, BlankFunc, IncludeReportSlicers);
                    }
                    else
                    {
                        AddCrossJoinClause(query, axis, BlankFunc, IncludeReportSlicers);
                    }
                }
            }

            // Any axis can be non-empty
            NonEmptyFunc = axis.NonEmpty ? (MdxSetFunction)new NonEmptyStatement(query) : new BlankFunction(query);

            // RankFirstBlank always points at the innermost empty slot: each optional wrapper is
            // placed into its InnerSet and then becomes the new slot. With paging and exclusions
            // both active the result is NonEmpty(Subset(Except(Blank(rank/filter(BlankFunc))))).
            // PageSize must have a value whenever paging is enabled, because .Value is read
            // unguarded.
            var RankFirstBlank = NonEmptyFunc;
            {
                if (query.AllowPaging && axis.Paging.Enabled)
                {
                    var PageFunc = new SubsetFunction(query);
                    PageFunc.TakeFrom = Subset.TakeFromPlaces.Head;
                    PageFunc.Start = axis.Paging.Position;
                    PageFunc.Count = axis.Paging.PageSize.Value;
                    RankFirstBlank.InnerSet = PageFunc;
                    RankFirstBlank = PageFunc;
                }

                // The exclusion clause fills only Set2 itself. Its Set1 receives a new blank
                // function here, which becomes the slot for the rank/filter content, so the
                // excluded tuples are removed from the ranked and filtered set.
                var exTuplesClause = GetExcludeTuplesClause(query, axis);
                if (exTuplesClause != null)
                {
                    var Blank = new BlankFunction(query);
                    RankFirstBlank.InnerSet = exTuplesClause;
                    exTuplesClause.Set1 = Blank;
                    RankFirstBlank = Blank;
                }

                RankFirstBlank.InnerSet = GetRankAndFilterClause(query, axis, BlankFunc, IncludeReportSlicers);
            }
            return NonEmptyFunc;
        }
        /// <summary>
        /// Returns the axis's hierarchy unique names in order, from its dimensions when it uses
        /// dimension selections, otherwise from its member sets.
        /// </summary>
        internal static string[] GetAxisDimensinality(Query query, Axis axis)
        {
            if (axis.UsingDimensionSelections)
            {
                return axis.Dimensions
                    .Select(d => d.UniqueName)
                    .ToArray();
            }

            return GetAxisSetsDimensionality(query, axis);
        }

        /// <summary>
        /// Builds an Except whose Set2 lists the report's excluded tuples that fit this axis; the
        /// caller supplies Set1. It returns null when there is nothing to exclude. Each tuple is
        /// laid out in axis hierarchy order, and any axis hierarchy the tuple does not name is
        /// filled with all its members plus calculated members. For axis [P],[R] and an excluded
        /// tuple over [R] with member r1, the entry is the [P] members set * {r1}, so r1 is removed
        /// under every [P] member.
        /// </summary>
        private static ExceptSetsFunction GetExcludeTuplesClause(Query query, Axis axis)
        {
            if (query.Report.ExcludedTuples.Count == 0 || !AxisHasSelections(axis))
            {
                return null;
            }

            //This is a limitation set in the Aps models
            if (query.ServerType == ServerTypes.AS2008 && axis.Dimensions.Count != 1)
            {
                return null;
            }

            var set = new SetList(query); // We can't use EXTRACT because the MDX Tuple syntax uses [Dim].[Mem]
            var dimensionality = GetAxisDimensinality(query, axis);

            foreach (var et in query.Report.ExcludedTuples)
            {
                int[] rdimensionality;
                // Tuples naming a hierarchy that is not on the axis, or more hierarchies than the
                // axis has, are ignored. A subset of the axis hierarchies is allowed.
                if (!TupleMatchesAxis(dimensionality, et, false, out rdimensionality))
                {
                    continue;
                }

                // Custom range selections in a tuple expand to several member combinations, and
                // each combination becomes its own excluded tuple.
                foreach (var combo in GetTuples(et, query))
                {
                    // rdimensionality maps the tuple's position i to the axis position, so members
                    // land in axis order whatever order the tuple lists them in.
                    var resortedcombo = new string[dimensionality.Length];
                    for (var i = 0; i < combo.Length; i++)
                    {
                        resortedcombo[rdimensionality[i]] = (combo[i] == null ? null : "{" + combo[i] + "}");
                    }

                    for (var i = 0; i < resortedcombo.Length; i++)
                    {
                        if (resortedcombo[i] != null)
                        {
                            continue;
                        }

                        var members = new StringFunction(query)
                        {
                            SetDefinition = dimensionality[i] + ".Members"
                        };

                        var addCalcMembers = new AddCalculatedMembersFunction(query);
                        addCalcMembers.InnerSet = members;
                        resortedcombo[i] = addCalcMembers.Mdx;
                    }

                    var tuple = new Tuple(query);
                    // The star separator makes the entry a cross product of single-member and
                    // whole-hierarchy sets rather than one literal tuple.
                    tuple.SetSeperator = "*";
                    tuple.Members.AddRange(resortedcombo);
                    set.Sets.Add(tuple);
                }
            }

            // All matching tuples may have been skipped, and then no Except is produced at all.
            if (set.Sets.Count == 0)
            {
                return null;
            }

            var exceptSetsFunction = new ExceptSetsFunction(query);
            exceptSetsFunction.Set2 = set;
            return exceptSetsFunction;
        }

        /// <summary>
        /// Succeeds when every hierarchy of the tuple is on the axis and the tuple is no longer
        /// than the axis; with ExcatMatch the lengths must also be equal. AxisPositions gives the
        /// axis index of each tuple hierarchy. For axis [A],[B],[C] and tuple [C],[A], it returns
        /// true with positions [2,0]. When a hierarchy is missing, the result is false and
        /// AxisPositions is left partly filled.
        /// </summary>
        private static bool TupleMatchesAxis(string[] dimensionality, TalmeVio.Data.ReportDefinition.Tuple et, bool ExcatMatch, out int[] AxisPositions)
        {
            bool pass;
            if (dimensionality == null)
            {
                pass = false;
                AxisPositions = null;
            }
            else if (et.Dimensionality.Length > dimensionality.Length)
            {
                pass = false;
                AxisPositions = null;
            }
            else if (et.Dimensionality.Length < dimensionality.Length && ExcatMatch)
            {
                pass = false;
                AxisPositions = null;
            }
            else
            {
                pass = true;
                AxisPositions = new int[et.Dimensionality.Length];
                for (var i = 0; i < AxisPositions.Length; i++)
                {
                    AxisPositions[i] = -1;
                }

                for (var i = 0; i < et.Dimensionality.Length; i++)
                {
                    var dim = et.Dimensionality[i];
                    var pos = Array.IndexOf(dimensionality, dim);
                    if (pos == -1)
                    {
                        pass = false;
                        break;
                    }

                    AxisPositions[i] = pos;
                }
            }

            return pass;
        }

        /// <summary>
        /// Yields every combination of members, taking one from each tuple selection in order. If
        /// the first selection resolves to {a,b} and the second to {x}, it yields [a,x] and then
        /// [b,x].
        /// </summary>
        public static IEnumerable<string[]> GetTuples(TalmeVio.Data.ReportDefinition.Tuple et, Query query)
        {
            foreach (var t in GetTuples(et, query, new string[0]))
            {
                yield return t;
            }
        }

        /// <summary>
        /// The same array instance is yielded for every combination and overwritten on the next
        /// step, so callers must copy each result before advancing, as GetExcludeTuplesClause does.
        /// A tuple with no selections yields nothing.
        /// </summary>
        static IEnumerable<string[]> GetTuples(TalmeVio.Data.ReportDefinition.Tuple et, Query query, string[] members)
        {
            if (et.Selections.Count == 0)
            {
                yield break;
            }

            var index = members.Length;
            var isLast = index == et.Selections.Count - 1;

            var newmembers = new string[index + 1];
            members.CopyTo(newmembers, 0);

            foreach (var mem in GetTupleMembers(et, query, et.Selections[index], et.Dimensionality[index]))
            {
                newmembers[index] = mem;
                if (isLast)
                {
                    yield return newmembers;
                }
                else
                {
                    foreach (var t in GetTuples(et, query, newmembers))
                    {
                        yield return t;
                    }
                }
            }
        }

        /// <summary>
        /// A custom selection expands into the resolved text of each member in its range for that
        /// hierarchy; any other selection contributes its own unique name.
        /// </summary>
        static IEnumerable<string> GetTupleMembers(TalmeVio.Data.ReportDefinition.Tuple et, Query query, SelectionItem sel, string dim)
        {
            if (sel is CustomSelectionItem)
            {
                foreach (var m in query.GetRangeMembers(dim, (CustomSelectionItem)sel).Item1)
                {
                    yield return m.resolvedText;
                }
            }
            else
            {
                yield return sel.UniqueName;
            }
        }

        /// <summary>
        /// Non-empty cross joins are used only when the axis is non-empty and also forces non-empty
        /// cross joins.
        /// </summary>
        private static bool UseNonEmptyCrossJoins(Axis axis)
        {
            if (axis.NonEmpty && axis.ForceNonEmptyCrossjoin)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Nests Generate and CrossJoin so each dimension is evaluated per member of the dimensions
        /// to its left. For three dimensions the result is Generate(S0, CrossJoin(D0.CurrentMember,
        /// Generate(S1, CrossJoin(D1.CurrentMember, S2)))); for two it is Generate(S0,
        /// CrossJoin(D0.CurrentMember, S1)). InGenerate stays true while the dimension clauses are
        /// built, and CurrentCrossJoin grows by one dimension before each clause, so each clause
        /// sees itself and the dimensions to its left.
        /// </summary>
        private static void AddGenerateAndCrossJoinClause(Query query, Axis axis, MdxSetFunction CurrentFunc, bool IncludeReportSlicers)
        {
            try
            {
                query.State.Generation.InGenerate = true;

                var nonemptyXj = UseNonEmptyCrossJoins(axis);
                var nonemptyslice = nonemptyXj ? axis.NonEmptySlice : null;

                var GenFunc = new GenerateFunction(query);
                var XjFunc = new CrossJoinFunction(query, nonemptyXj, nonemptyslice);
                GenFunc.Set2 = XjFunc;
                CurrentFunc.InnerSet = GenFunc;

                var count = axis.Dimensions.Count;
                for (var hier = 0; hier < count; hier++)
                {
                    var dim = axis.Dimensions[hier];
                    query.State.Generation.CurrentCrossJoin.Add(dim);

                    var MdxSet = GetDimensionClause(query, dim, true, axis.ExcludeCalcMembers, IncludeReportSlicers);
                    // The last dimension becomes the innermost CrossJoin's second set; every
                    // earlier one is iterated by a Generate.
                    if (hier == count - 1)
                    {
                        XjFunc.Set2 = MdxSet;
                    }
                    else
                    {
                        GenFunc.Set1 = MdxSet;

                        // Current[Dimension].Member
                        var CurrMemFunc = new CurrentMemberFunction(query);
                        CurrMemFunc.Dimension = dim;
                        XjFunc.Set1 = CurrMemFunc;

                        // Next Cross Join
                        if (hier < count - 2)
                        {
                            var GenFunc2 = new GenerateFunction(query);
                            var XjFunc2 = new CrossJoinFunction(query, nonemptyXj, nonemptyslice);
                            XjFunc.Set2 = GenFunc2;
                            GenFunc2.Set2 = XjFunc2;
                            GenFunc = GenFunc2;
                            XjFunc = XjFunc2;
                        }
                    }
                }
            }
            finally
            {
                query.State.Generation.InGenerate = false;
                query.State.Generation.CurrentCrossJoin.Clear();
            }
        }

        /// <summary>
        /// Combines the axis dimensions with plain CrossJoins and InGenerate false. With
        /// CrossjoinOuterDimensionsFirst, the tree nests to the left:
        /// CrossJoin(CrossJoin(S0,S1),S2), re-pointing CurrentFunc at each new outer node.
        /// Otherwise it nests to the right: CrossJoin(S0, CrossJoin(S1,S2)). Both read the
        /// dimensions in axis order and add each one to CurrentCrossJoin before building its
        /// clause.
        /// </summary>
        private static void AddCrossJoinClause(Query query, Axis axis, MdxSetFunction CurrentFunc, bool IncludeReportSlicers)
        {
            try
            {
                query.State.Generation.InGenerate = false;

                var nonemptyXj = UseNonEmptyCrossJoins(axis);
                var nonemptyslice = nonemptyXj ? axis.NonEmptySlice : null;

                var XjFunc = new CrossJoinFunction(query, nonemptyXj, nonemptyslice);
                CurrentFunc.InnerSet = XjFunc;

                var count = axis.Dimensions.Count;
                for (var hier = 0; hier < count; hier++)
                {
                    var dim = axis.Dimensions[hier];
                    query.State.Generation.CurrentCrossJoin.Add(dim);

                    var MdxSet = GetDimensionClause(query, dim, true, axis.ExcludeCalcMembers, IncludeReportSlicers);
                    if (axis.CrossjoinOuterDimensionsFirst)
                    {
                        if (hier == 0)
                        {
                            XjFunc.Set1 = MdxSet;
                        }
                        else
                        {
                            XjFunc.Set2 = MdxSet;

                            // Every dimension after the first except the last wraps the current
                            // join as Set1 of a new outer join, so the join built so far becomes
                            // its left side.
                            if (hier < count - 1)
                            {
                                var Xj2Func = new CrossJoinFunction(query, nonemptyXj, nonemptyslice);
                                Xj2Func.Set1 = XjFunc;
                                CurrentFunc.InnerSet = Xj2Func;
                                XjFunc = Xj2Func;
                            }
                        }
                    }
                    else
                    {
                        if (hier == count - 1)
                        {
                            XjFunc.Set2 = MdxSet;
                        }
                        else
                        {
                            XjFunc.Set1 = MdxSet;

                            // Next Cross Join
                            if (hier < count - 2)
                            {
                                var XjFunc2 = new CrossJoinFunction(query, nonemptyXj, nonemptyslice);
                                XjFunc.Set2 = XjFunc2;
                                XjFunc = XjFunc2;
                            }
                        }
                    }
                }
            }
            finally
            {
                query.State.Generation.InGenerate = false;
                query.State.Generation.CurrentCrossJoin.Clear();
            }
        }

        /// <summary>
        /// Member-only form of a dimension clause: no drilled members, no calculated members, no
        /// report slicers, no NonEmpty and no VisualTotals wrapper.
        /// </summary>
        internal static MdxSet GetDimensionClauseTuples(Query query, Dimension dim)
        {
            var set = GetDimensionClause(query, dim, false, true, false, false, false);
            return set;
        }

        /// <summary>
        /// Common form, with NonEmpty and VisualTotals wrappers allowed when the dimension and
        /// report ask for them.
        /// </summary>
        internal static MdxSet GetDimensionClause(Query query, Dimension dim, bool AddDrilledMembers, bool ExcludeCalculatedMembers, bool IncludeReportSlicers)
        {
            return GetDimensionClause(query, dim, AddDrilledMembers, ExcludeCalculatedMembers, IncludeReportSlicers, true, true);
        }

        /// <summary>
        /// Builds one dimension's set. func starts as a DimensionSet and may later be wrapped;
        /// funcsafter keeps pointing at that DimensionSet, so content always goes into it. Inside
        /// it sits the override or member sets, with rank/filter and drill-down in the order the
        /// dimension asks for. Outside it, when requested, come a hidden-level filter, then
        /// NonEmpty, then VisualTotals. WholeDimension and SingleMember overrides skip all three
        /// wrappers. A dimension attached to an axis also gets subtotal members.
        /// </summary>
        internal static MdxSet GetDimensionClause(Query query, Dimension dim, bool AddDrilledMembers, bool ExcludeCalculatedMembers, bool IncludeReportSlicers, bool WriteNonEmpty, bool WriteVisualTotals)
        {
            MdxSetFunction func = new DimensionSet(query, dim.UniqueName);
            var funcsafter = func;

            // Microchart members whose first linked dimension is this one are registered with the
            // query and added as extra calculated members of the DimensionSet.
            foreach (var mm in query.Report.MicroChartLinkedMembers)
            {
                if (mm.LinkedDimensions[0] == dim.UniqueName)
                {
                    CustomMdxGenerator.RegisterMicroChart(query, dim, mm);
                    ((DimensionSet)func).ExtraCalculatedMembers.Add(mm.UniqueName);
                }
            }

            // Custom MDX Function or Member
            if (dim.MdxOverrideMethod == MdxOverrideMethods.WholeDimension)
            {
                funcsafter.InnerSet = new StringFunction(query)
                {
                    SetDefinition = dim.MdxOverride
                };
            }
            else if (dim.MdxOverrideMethod == MdxOverrideMethods.SingleMember)
            {
                // The override expression becomes a WITH member under this hierarchy, named from
                // the query's caption and fixed for the hierarchy, and the set selects just that
                // member.
                var memberName = query.DataEngine.FixMemberName(query.GetWithMemberCaption(), dim.UniqueName);
                query.RegisterWithMember(dim.UniqueName, memberName, dim.MdxOverride);

                var memname = new StringFunction(query);
                memname.SetDefinition = memberName;

                var sl = new SetList(query);
                sl.Sets.Add(memname);

                funcsafter.InnerSet = sl;
            }
            else
            {
                MdxSet H;

                if (dim.MdxOverrideMethod == MdxOverrideMethods.InnerSet)  // Custom MDX Set
                {
                    H = new StringFunction(query) { SetDefinition = dim.MdxOverride };
                }
                else if (!query.SupportsEmptySets && !dim.HasSelections())
                {
                    var msel = query.ProviderInfo.CreateDefaultMemberSelection(dim.UniqueName);
                    H = new MemberSet(query)
                    {
                        Dimension = dim,
                        MemberSelections = new MemberSelectionCollection("") { msel }
                    };
                }
                else  // Normal Set from members
                {
                    H = GetMemberSetsClause(query, dim, ExcludeCalculatedMembers, IncludeReportSlicers, WriteVisualTotals);
                }

                // The order decides what ranking sees. Drilling first means ranking and filters
                // apply to the drilled children too. Ranking first means drilled children are
                // added afterwards and stay unranked.
                if (dim.DrillMembersBeforeApplyingSetFunctions)
                {
                    var DrillSet = GetDrilldownClause(query, AddDrilledMembers, ExcludeCalculatedMembers, dim, H);
                    var HR = GetRankAndFilterClause(query, dim, DrillSet, IncludeReportSlicers);
                    funcsafter.InnerSet = HR;
                }
                else
                {
                    var HR = GetRankAndFilterClause(query, dim, H, IncludeReportSlicers);
                    var DrillSet = GetDrilldownClause(query, AddDrilledMembers, ExcludeCalculatedMembers, dim, HR);
                    funcsafter.InnerSet = DrillSet;
                }

                // The hidden-level filter wraps the DimensionSet itself, outside the drilled
                // content, so members at hidden levels are removed after drilling.
                if (dim.HiddenLevels.Count > 0)
                {
                    func = new FilterFunction(query)
                    {
                        HiddenLevels = dim.HiddenLevels,
                        InnerSet = func
                    };
                }

                if (WriteNonEmpty && dim.NonEmpty)
                {
                    func = new NonEmptyFunction(query)
                    {
                        InnerSet = func
                    };
                }

                // Visual totals need all three: the caller allows them, the report enables them,
                // and the provider reports VISUALTOTALS support.
                if (WriteVisualTotals && query.Report.VisualTotals && query.DataEngine.GetProviderSupportsProp(query.Report.Connection, "VISUALTOTALS"))
                {
                    func = new VisualTotalsFunction(query)
                    {
                        InnerSet = func
                    };
                }
            }

            // Subtotal
            if (dim.Dimensions?.Axis != null)
            {
                return GetDimensionSubtotalClause(query, dim, func);
            }

            return func;
        }

        /// <summary>
        /// Wraps a dimension's set with subtotal members from dimensions to its left on the same
        /// axis that aggregate in the cube. For axis [Y],[P],[R] and dim [R], it checks [P] and
        /// then [Y]. If only [Y] has a cube subtotal inserted after, the result is Union(R set,
        /// {subtotal member}). The only dimension on an axis checks itself; the first of several
        /// checks nothing. Without any subtotal member the set is returned unchanged.
        /// </summary>
        private static MdxSet GetDimensionSubtotalClause(Query query, Dimension dim, MdxSetFunction OuterFunc)
        {
            var insertBefore = new List<string>();
            var insertAfter = new List<string>();
            var dimensions = dim.Dimensions;
            var pos = dimensions.IndexOf(dim);
            var axis = dimensions.Axis;
            for (var cdim = (dimensions.Count == 1 ? 0 : pos - 1); cdim >= 0; cdim--)
            {
                var d = dimensions[cdim];
                // Subtotals computed elsewhere, or with no aggregate function, add nothing to the
                // cube query.
                if (d.Subtotal.AggregateFunction != AggregateTypes.None && d.Subtotal.CalculationLocation == Subtotal.CalculationLocations.Cube)
                {
                    var subtotalMember = GetSubtotalWithMember(query, axis.ID, d, dim);

                    // Subtotal members go into the before or after list in nearest-dimension-first
                    // order, and each list becomes one member list in the union.
                    if (d.Subtotal.InsertBefore)
                    {
                        insertBefore.Add(subtotalMember);
                    }
                    else
                    {
                        insertAfter.Add(subtotalMember);
                    }
                }
            }

            if (insertBefore.Count > 0 || insertAfter.Count > 0)
            {
                var uset = new UnionManySetsFunction(query);

                if (insertBefore.Count > 0)
                {
                    uset.Sets.Add(
                        new MemberListSet(query)
                        {
                            Members = new List<string>(insertBefore)
                        });
                }

                uset.Sets.Add(OuterFunc);

                if (insertAfter.Count > 0)
                {
                    uset.Sets.Add(
                        new MemberListSet(query)
                        {
                            Members = new List<string>(insertAfter)
                        });
                }

                return uset;
            }
            return OuterFunc;
        }

        /// <summary>
        /// Builds the dimension-level drill chain, returning its outermost node with SetToDrill
        /// placed in the innermost slot. With drilled members it is
        /// Except(AddCalculatedMembers(DrillDownMember(set))), and the AddCalculatedMembers step is
        /// left out when calculated members are excluded. Without drilled members, or when
        /// AddDrilledMembers is false, it is a blank pass-through.
        /// </summary>
        private static MdxSetFunction GetDrilldownClause(Query query, bool AddDrilledMembers, bool ExcludeCalculatedMembers, Dimension dim, MdxSet SetToDrill)
        {
            MdxSetFunction DrillSet, DrillBlank;
            var drilledmembers = AddDrilledMembers ? dim.GetDistinctDrilledMembers(query.Report.DrillMode) : null;
            if (AddDrilledMembers && drilledmembers != null && drilledmembers.Count > 0)
            {
                var ExceptFunc = new ExceptFunction(query);
                ExceptFunc.Dimension = dim;
                DrillBlank = ExceptFunc;
                DrillSet = ExceptFunc;
                {
                    if (!ExcludeCalculatedMembers)
                    {
                        var AddCalcF = new AddCalculatedMembersFunction(query);
                        DrillBlank.InnerSet = AddCalcF;
                        DrillBlank = AddCalcF;
                    }

                    var DrillMem = new DrillDownMemberFunction(query);
                    DrillMem.DrilledMembers = drilledmembers;
                    DrillMem.HiddenLevels = dim.HiddenLevels;
                    DrillMem.DrillHierarchyReversed = dim.DrillHierarchyReversed;
                    DrillMem.ExcludeCalcMembers = ExcludeCalculatedMembers;
                    DrillBlank.InnerSet = DrillMem;
                    DrillBlank = DrillMem;
                }
            }
            else
            {
                DrillSet = DrillBlank = new BlankFunction(query);
            }

            DrillBlank.InnerSet = SetToDrill;

            return DrillSet;
        }

        /// <summary>
        /// Axis-level drilling: drilled members are grouped by hierarchy through metadata lookups,
        /// and one DrillDownMember is chained per axis hierarchy that has drills, in axis order.
        /// The first one created wraps SetToDrill directly and each later one wraps the previous
        /// one. Axis [A],[B] with drills on both gives DrillB(DrillA(set)). The returned node is
        /// the outermost.
        /// </summary>
        private static MdxSetFunction GetDrilldownClause(Query query, Axis ax, MdxSet SetToDrill, string[] dimensionality)
        {
            MdxSetFunction DrillBlank;
            MdxSetFunction DrillSet = null;
            var drilledmembers = ax.GetDistinctDrilledMembers(query.Report.DrillMode);
            if (drilledmembers != null && drilledmembers.Count > 0)
            {
                DrillBlank = null;
                var groupedmems = drilledmembers
                    .GroupBy(drilledMem => query.DataEngine.GetMemberProp(query.Report.Connection, drilledMem.UniqueName, "HIERARCHY_UNIQUE_NAME"))
                    .Select(groupedDrills => groupedDrills)
                    .ToDictionary(gdc => gdc.Key, gdc => gdc.ToList());
                foreach (var dim in dimensionality)
                {
                    if (groupedmems.TryGetValue(dim, out List<DrilledMember> mems))
                    {
                        var lst = new DrilledMemberCollection("");
                        lst.AddRange(mems);
                        var DrillMem = new DrillDownMemberFunction(query);
                        DrillMem.DrilledMembers = lst;
                        DrillMem.DrillHierarchyReversed = ax.DrillHierarchyReversed;
                        DrillMem.ExcludeCalcMembers = ax.ExcludeCalcMembers;
                        if (DrillSet == null)
                        {
                            DrillSet = DrillMem;
                        }
                        else
                        {
                            DrillMem.InnerSet = DrillBlank;
                        }
                        DrillBlank = DrillMem;
                    }
                }
            }
            else
            {
                DrillSet = DrillBlank = new BlankFunction(query);
            }
            DrillSet.InnerSet = SetToDrill;

            return DrillBlank;
        }

        /// <summary>
        /// Dimension-level rank and filter functions, tagged with the dimension's
        /// DimensionUniqueName and with access to the dimension for filters that need it.
        /// </summary>
        private static MdxSet GetRankAndFilterClause(Query query, Dimension dim, MdxSet SetToRankOrFilter, bool IncludeReportSlicers)
        {
            return GetRankAndFilterClause(query, dim.SetFunctions, SetToRankOrFilter, null, dim, IncludeReportSlicers, dim.DimensionUniqueName);
        }

        /// <summary>
        /// Axis-level rank and filter functions; no single dimension or inner dimension name
        /// applies.
        /// </summary>
        private static MdxSet GetRankAndFilterClause(Query query, Axis axis, MdxSet SetToRankOrFilter, bool IncludeReportSlicers)
        {
            return GetRankAndFilterClause(query, axis.SetFunctions, SetToRankOrFilter, axis, null, IncludeReportSlicers, null);
        }

        /// <summary>
        /// With no functions the input set is returned untouched. Otherwise each function builds
        /// its own chain over the same input set, and the results are joined by each function's
        /// combination mode in GetCombinedSets.
        /// </summary>
        private static MdxSet GetRankAndFilterClause(Query query, SetFunctionCollection RankAndFilts, MdxSet SetToRankOrFilter, Axis axis, Dimension dim, bool IncludeReportSlicers, string InnerSetDimensionUniqueName)
        {
            if (RankAndFilts.Count == 0)
            {
                return SetToRankOrFilter;
            }

            return GetCombinedSets(
                 query,
                 RankAndFilts,
                 (q, sf) => GetRankOrFilterSet(q, sf, SetToRankOrFilter, axis, dim, IncludeReportSlicers, InnerSetDimensionUniqueName));
        }

        /// <summary>
        /// Selects a dimension's member content. With no member sets, an empty
        /// MemberSelectionCollection is used. Drill-and-replace selections, when present, take
        /// priority over the member sets. Otherwise each member set becomes a MemberSet with its
        /// own visual totals and rank/filter functions, and the sets are joined by their
        /// combination modes.
        /// </summary>
        private static MdxSet GetMemberSetsClause(Query query, Dimension dim, bool ExcludeCalculatedMembers, bool IncludeReportSlicers, bool WriteVisualTotals)
        {
            if (dim.MemberSets.Count == 0)
            {
                var memberSets = new MemberSet(query)
                {
                    Dimension = dim,
                    MemberSelections = new MemberSelectionCollection("memberselections"),
                    ExcludeCalculatedMembers = ExcludeCalculatedMembers
                };
                return ApplyVisualTotals(query, memberSets, WriteVisualTotals);
            }
            else if (dim.DrillAndReplaceMembers?.MemberSelections.Count > 0)
            {
                var memberSets = new MemberSet(query)
                {
                    Dimension = dim,
                    MemberSelections = dim.DrillAndReplaceMembers.MemberSelections,
                    ExcludeCalculatedMembers = ExcludeCalculatedMembers
                };
                return ApplyVisualTotals(query, memberSets, WriteVisualTotals);
            }

            return GetCombinedSets(
                query,
                dim.MemberSets,
                (q, memset) =>
                {
                    var has = new MemberSet(q)
                    {
                        Dimension = dim,
                        MemberSelections = memset.MemberSelections,
                        ExcludeCalculatedMembers = ExcludeCalculatedMembers
                    };
                    var hvt = ApplyVisualTotals(query, has, WriteVisualTotals);
                    return GetRankAndFilterClause(q, memset.SetFunctions, hvt, null, dim, IncludeReportSlicers, dim.DimensionUniqueName);
                });
        }

        #region Visual Totals

        /// <summary>
        /// Adds a VisualTotals wrapper only when the caller allows it, the report enables visual
        /// totals and the provider reports VISUALTOTALS support; otherwise the set is returned as
        /// is.
        /// </summary>
        private static MdxSet ApplyVisualTotals(Query query, MdxSet innerSet, bool WriteVisualTotals)
        {
            if (WriteVisualTotals && query.Report.VisualTotals && query.DataEngine.GetProviderSupportsProp(query.Report.Connection, "VISUALTOTALS"))
            {
                return new VisualTotalsFunction(query) { InnerSet = innerSet };
            }

            return innerSet;
        }

        #endregion // "Visual Totals"

        /// <summary>
        /// Axis-level counterpart: member sets have no owning dimension. When the hierarchies of
        /// the sets can be worked out, axis drill-downs are applied per hierarchy.
        /// </summary>
        private static MdxSet GetMemberSetsClause(Query query, Axis axis, bool ExcludeCalculatedMembers, bool IncludeReportSlicers, bool WriteVisualTotals)
        {
            if (axis.MemberSets.Count == 0)
            {
                var memberset = new MemberSet(query);
                memberset.MemberSelections = new MemberSelectionCollection("memberselections");
                memberset.ExcludeCalculatedMembers = ExcludeCalculatedMembers;
                return ApplyVisualTotals(query, memberset, WriteVisualTotals);
            }

            var MemSetFunc = GetMemberSet(query, axis.MemberSets, ExcludeCalculatedMembers, WriteVisualTotals);
            var dimensionality = GetAxisSetsDimensionality(query, axis);
            if (dimensionality != null && dimensionality.Length > 0)
            {
                return GetDrilldownClause(query, axis, MemSetFunc, dimensionality);
            }
            return MemSetFunc;
        }

        /// <summary>
        /// Combines member sets that have no owning dimension. No rank or filter functions are
        /// applied here, only visual totals per set.
        /// </summary>
        internal static MdxSet GetMemberSet(Query query, MemberSetCollection memberSets, bool ExcludeCalculatedMembers, bool WriteVisualTotals)
        {
            return GetCombinedSets(
                query,
                memberSets,
                (q, memset) =>
                {
                    var mset = new MemberSet(q);
                    mset.Dimension = null;
                    mset.MemberSelections = memset.MemberSelections;
                    mset.ExcludeCalculatedMembers = ExcludeCalculatedMembers;
                    return ApplyVisualTotals(query, mset, WriteVisualTotals);
                });
        }

        internal static string[] GetAxisSetsDimensionality(Query query, Axis axis)
        {
            return QueryGenerator.GetAxisSetsDimensionality(query.DataEngine, query.Report.Connection, axis);
        }

        /// <summary>
        /// Joins several generated sets into a tree that nests to the right. Combinator i's mode
        /// decides how its set meets everything after it, and the last combinator's mode is never
        /// read. Modes [Union, Exclude, Union] over sets g0, g1, g2 give Union(g0, Except(g1, g2));
        /// two combinators give Op0(g0, g1). An empty list throws ArgumentException.
        /// </summary>
        private static MdxSet GetCombinedSets<T>(Query query, IList<T> combinators, Func<Query, T, MdxSet> generator)
            where T : ISetCombinator
        {
            var count = combinators.Count;
            switch (count)
            {
                case 0:
                    throw new ArgumentException("no combinators found");
                case 1:
                    return generator(query, combinators[0]);
                default:
                    // Group multiple
                    var SetFunc = GetSetCombinator(query, combinators[0].CombinationMode);

                    var CurrFunc = SetFunc;

                    for (var i = 0; i < combinators.Count; i++)
                    {
                        var TopFunc = generator(query, combinators[i]);
                        if (i == combinators.Count - 1)
                        {
                            CurrFunc.Set2 = TopFunc;
                        }
                        else
                        {
                            CurrFunc.Set1 = TopFunc;

                            // A new combinator node is needed only while at least two items
                            // remain; the second-to-last node takes the last set directly as Set2.
                            if (i < combinators.Count - 2)
                            {
                                var SetFunc2 = GetSetCombinator(query, combinators[i + 1].CombinationMode);
                                CurrFunc.Set2 = SetFunc2;
                                CurrFunc = SetFunc2;
                            }
                        }
                    }

                    return SetFunc;
            }
        }

        /// <summary>
        /// Turns one set function into an MDX wrapper around SetToRankOrFilter. Top is the
        /// outermost node and Current is where the input goes: they are the same node except when a
        /// ranking excludes nulls or zeros, which gives Rank(Filter(input)). Nested set functions
        /// are then applied on top of Top by recursion, so a child function works on its parent's
        /// result. Unknown set function types throw ArgumentException.
        /// </summary>
        private static MdxSet GetRankOrFilterSet(Query query, SetFunction setFunction, MdxSet SetToRankOrFilter, Axis axis, Dimension dim, bool IncludeReportSlicers, string InnerSetDimensionUniqueName)
        {
            MdxSetFunction Top, Current;

            var useExisting = false;
            if (setFunction is Ranking)
            {
                var rank = (Ranking)setFunction;
                RankFunction func;
                switch (rank.QueryStyle)
                {
                    case QueryStyles.TalmeVio:
                        func = new RankFunction(query);
                        func.Ranking = rank;
                        if (func.Ranking.ExcludeNulls || func.Ranking.ExcludeZeroes)
                        {
                            var filterFunc = CreateFilterForRanking(query, dim, IncludeReportSlicers, func);
                            func.InnerSet = filterFunc;
                            Current = filterFunc;
                        }
                        else
                        {
                            Current = func;
                        }

                        // Does the rank set contain the dim as a left dimension
                        if (dim != null && query.State.Generation.InGenerate &&
                            query.State.Generation.OuterCrossJoin.Any(d => d.DimensionUniqueName == dim.DimensionUniqueName))
                        {
                            useExisting = true;
                        }
                        break;

                    // The pivot-table style ranking adds no null/zero exclusion filter and never
                    // uses Existing.
                    case QueryStyles.PivotTable:
                        func = new RankPivotTableFunction(query);
                        func.Ranking = rank;
                        Current = func;
                        break;

                    default:
                        throw new NotImplementedException("Invalid rank.QueryStyle");
                }

                Top = func;
            }
            else if (setFunction is Filter)
            {
                FilterFunction func;
                var filt = (Filter)setFunction;
                if (filt.QueryStyle == QueryStyles.TalmeVio)
                {
                    func = new FilterFunction(query);
                }
                else
                {
                    func = new FilterPivotTableFunction(query);
                }

                func.Filter = filt;

                Current = Top = func;
            }
            else if (setFunction is Sorting)
            {
                var func = OrderFunction.Create(query);
                func.Sorting = setFunction as Sorting;

                // Sorting uses the dimension's own hierarchy when there is one, otherwise every
                // hierarchy on the axis; with neither, the hierarchy list is not set here.
                if (dim != null)
                {
                    func.HierarchyUniqueNames = new[] { dim.UniqueName };
                }
                else if (axis != null)
                {
                    func.HierarchyUniqueNames = axis.Dimensions.Select(d => d.UniqueName).ToArray();
                }

                Current = Top = func;
            }
            else if (setFunction is Subset)
            {
                var func = new SubsetFunction(query);
                var subsetfunction = setFunction as Subset;
                func.Init(subsetfunction);
                Current = Top = func;
            }
            else if (setFunction is Search)
            {
                var search = setFunction as Search;
                var func = new SearchFunction(query, dim, search);
                Current = Top = func;
            }
            else if (setFunction is SearchMultipleCriteria search)
            {
                var func = new SearchMultipleCriteriaFunction(query, dim, search);
                Current = Top = func;
            }
            else if (setFunction is Distinct)
            {
                var func = new DistinctFunction(query);
                Current = Top = func;
            }
            else if (setFunction is SubsetGrouping group)
            {
                var func = new SubsetGroupingFunction(query, dim, group);
                Current = Top = func;
            }
            else if (setFunction is NonEmpty nonempty)
            {
                var func = new NonEmptyFunction(query)
                {
                    NonEmpty = nonempty
                };
                Current = Top = func;
            }
            else if (setFunction is Exists exists)
            {
                var func = new ExistsFunction(query)
                {
                    Exists = exists
                };
                Current = Top = func;
            }
            else if (setFunction is CustomSetFunction customSet)
            {
                var func = new CustomFunction(query);
                // The custom definition is split at the __xl3set__ placeholder, and the input set
                // is written between the two parts. For example, Head(__xl3set__, 5) gives the
                // prefix Head( and the suffix , 5).
                var pos = customSet.CustomFunctionDefinition.IndexOf("__xl3set__");
                func.Prefix = customSet.CustomFunctionDefinition.Substring(0, pos);
                func.Suffix = customSet.CustomFunctionDefinition.Substring(pos + "__xl3set__".Length);
                Current = Top = func;
            }
            else if (setFunction is AggregateSetMember asetm)
            {
                // The aggregate is written as a WITH member named after the caption on the
                // dimension's hierarchy, rather than inline.
                var func = MdxSet.GetAggregateFunction(query, asetm.Type);
                func.Hierarchy = dim.UniqueName;
                func.WriteAsWithMember = true;
                func.WithMemberName = asetm.Caption;
                Current = Top = func;
            }
            else
            {
                throw new ArgumentException();
            }

            if (useExisting && query.DataEngine.GetProviderSupportsProp(query.Report.Connection, "EXISTING"))
            {
                SetToRankOrFilter = new Existing(query)
                {
                    InnerSet = SetToRankOrFilter
                };
            }

            // Select the Bottom Ranking or Filter Function
            Current.InnerSet = SetToRankOrFilter;

            // Rank and filter functions also learn whether report slicers apply and which
            // dimension their input belongs to.
            if (Top is RankOrFilterFunction htopfunc)
            {
                htopfunc.IncludeReportSlicers = IncludeReportSlicers;
                htopfunc.InnerSetDimensionUniqueName = InnerSetDimensionUniqueName;
            }

            return GetRankAndFilterClause(query, setFunction.SetFunctions, Top, axis, dim, IncludeReportSlicers, InnerSetDimensionUniqueName);
        }

        internal static FilterFunction CreateFilterForRanking(Query query, Dimension dim, bool IncludeReportSlicers, RankFunction rankFunc)
        {
            return CreateFilterForRanking(query, dim, IncludeReportSlicers, rankFunc.Ranking);
        }

        /// <summary>
        /// Builds a value-not-equal-to-zero filter used to drop members before ranking. Both flags
        /// use UseValueAndNull, ExcludeNulls alone uses UseNull, and ExcludeZeroes alone uses
        /// UseValue. The ranking's slice dimensions become the filter's left dimensions. The ranked
        /// dimension is then set to a single CurrentMember selection so each candidate member is
        /// tested in its own context.
        /// </summary>
        internal static FilterFunction CreateFilterForRanking(Query query, Dimension dim, bool IncludeReportSlicers, Ranking ranking)
        {
            var filter = new Filter();
            filter.FilterOperation = new ComparisonOperatorVariable(ComparisonOperators.NotEqualTo);
            filter.Value = new DoubleVariable(0);
            if (ranking.ExcludeNulls && ranking.ExcludeZeroes)
            {
                filter.ValueComparisonType = Filter.ValueComparisonTypes.UseValueAndNull;
            }
            else if (ranking.ExcludeNulls)
            {
                filter.ValueComparisonType = Filter.ValueComparisonTypes.UseNull;
            }
            else
            {
                filter.ValueComparisonType = Filter.ValueComparisonTypes.UseValue;
            }

            // If ranking includes slicing, then it should not double filter
            filter.LeftDimensions.AddRange(ranking.Slice);
            if (dim != null)
            {
                // If the slice already names this dimension, that entry is reused; otherwise a
                // fresh dimension is initialised from metadata and added.
                var filter_dim = filter.LeftDimensions[dim.UniqueName];
                if (filter_dim == null)
                {
                    filter_dim = query.DataEngine.InitDimension(query.Report.Connection, dim.UniqueName);
                    filter.LeftDimensions.Add(filter_dim);
                }

                // Existing selections on the ranked dimension are discarded so the filter tests
                // only the current member, not a fixed slice member.
                filter_dim.MemberSelections.Clear();
                filter_dim.MemberSelections.Add(new MemberSelection(new CurrentMember(), MemberSelectionType.Member, 0));
            }

            var filterFunc = new FilterFunction(query);
            {
                filterFunc.Filter = filter;
                filterFunc.IncludeReportSlicers = IncludeReportSlicers;
            }

            return filterFunc;
        }

        /// <summary>
        /// Maps a combination mode to the set function joining two sets; any other mode throws
        /// ArgumentException.
        /// </summary>
        private static MdxTwoSetFunction GetSetCombinator(Query query, SetFunctionCombinationModes Mode)
        {
            switch (Mode)
            {
                case SetFunctionCombinationModes.Union:
                case SetFunctionCombinationModes.UnionAll:
                    // All is only set for UnionAll, and Union leaves it false.
                    return new UnionSetsFunction(query) { All = (Mode == SetFunctionCombinationModes.UnionAll) };
                case SetFunctionCombinationModes.Intersection:
                    return new IntersectSetsFunction(query);
                case SetFunctionCombinationModes.Exclude:
                    return new ExceptSetsFunction(query);
                default:
                    throw new ArgumentException("Invalid RankOrFilterCombinationModes");
            }
        }

        private static bool NoMembersSelected(Dimension dim)
        {
            return false;
        }

        private static bool CheckForEmptyExcelRangeMembers(Dimension dim)
        {
            return false;
        }

        /// <summary>
        /// Drillthrough needs every filter dimension to hold at most one selection, each a plain
        /// Member selection, and none of them a custom range resolving to more than one member. The
        /// first violation throws an Exception with the same message in all three cases.
        /// </summary>
        private static void CheckValidForDrillthrough(Query query)
        {
            var mdim = query.Report.MeasuresDimension;
            foreach (var dim in query.Report.Axes[Axes.Filters].Dimensions)
            {
                if (dim.MemberSelections.Count > 1)
                {
                    throw new Exception("You must select individual members on filters.");
                }

                foreach (var item in dim.MemberSelections)
                {
                    if (item.IsCustom && query.HasMultipleRangeMembers(item))
                    {
                        throw new Exception("You must select individual members on filters.");
                    }

                    if (item.SelectionType != MemberSelectionType.Member)
                    {
                        throw new Exception("You must select individual members on filters.");
                    }
                }
            }
        }

        /// <summary>
        /// Creates the WITH member that holds one subtotal and returns its name. The name comes
        /// from the subtotal's Guid, fixed for the subtotalled hierarchy. Its expression aggregates
        /// the hierarchy's extracted members minus that subtotal member itself, so the member does
        /// not count itself. When the provider supports SCOPE_ISOLATION, the registered members get
        /// SCOPE_ISOLATION = CUBE.
        /// </summary>
        private static string GetSubtotalWithMember(Query query, Axes axis, Dimension dimWithAggregate, Dimension dimToSubtotal)
        {
            var dimToSubtotalMSN = query.DataEngine.FixMemberName(dimWithAggregate.Subtotal.Guid.ToString(), dimToSubtotal.UniqueName);

            var extract = new ExtractFunction(query);
            extract.Dimension = dimToSubtotal;

            var listSet = new MemberListSet(query);
            listSet.Members = new List<string>();
            listSet.Members.Add(dimToSubtotalMSN);

            var exceptFunc = new ExceptSetsFunction(query);
            {
                exceptFunc.Set1 = extract;
                exceptFunc.Set2 = listSet;
            }

            var agg = MdxSet.GetAggregateFunction(query, dimWithAggregate.Subtotal.AggregateFunction);
            agg.InnerSet = exceptFunc;
            Dictionary<string, string> otherProps = null;
            if (query.DataEngine.GetProviderSupportsProp(query.Report.Connection, "SCOPE_ISOLATION"))
            {
                otherProps = new Dictionary<string, string>()
                {
                    { "SCOPE_ISOLATION", "CUBE" }
                };
            }

            string aggmdx;
            // This aggregate type registers two members: a helper holding the aggregate over only
            // non-empty members, and the subtotal member that turns a helper value of 0 into NULL.
            if (dimWithAggregate.Subtotal.AggregateFunction == AggregateTypes.DistinctCountExcludingNAAndZero)
            {
                // This divide by zero protection is added because Essbase ignores non existent intersections for this aggregator
                // If current totals is null, the calculation will fail with #DIV/0
                var membermdx = agg.InnerSet;
                var ne = new NonEmptyFunction(query);
                ne.InnerSet = membermdx;
                agg.InnerSet = ne;

                var membername = query.DataEngine.FixMemberName(query.GetWithMemberCaption(), dimToSubtotal.UniqueName);
                query.RegisterWithMember(dimToSubtotal.UniqueName, membername, agg.Mdx, otherProps: otherProps);

                aggmdx = "IIF(" + membername + " = 0, NULL, " + membername + ")";
            }
            else
            {
                aggmdx = agg.Mdx;
            }

            query.RegisterWithMember(dimToSubtotal.UniqueName, dimToSubtotalMSN, aggmdx, otherProps: otherProps);
            return dimToSubtotalMSN;
        }

        #region MDX Parsing

        /// <summary>
        /// This method and the seven after it pass their arguments unchanged to the same-named
        /// MdxParser methods and return its result.
        /// </summary>
        public static string CreateMdxColonMember(string mdx)
        {
            return MdxParser.CreateMdxColonMember(mdx);
        }

        public static string CreateMdxColonMember(string mdx, string caption)
        {
            return MdxParser.CreateMdxColonMember(mdx, caption);
        }

        public static string CreateMdxColonSet(string mdx)
        {
            return MdxParser.CreateMdxColonSet(mdx);
        }

        public static string CreateMdxColonSet(string mdx, string caption)
        {
            return MdxParser.CreateMdxColonSet(mdx, caption);
        }

        public static bool IsMdxColonMember(string member, out string mdx, out string caption)
        {
            return MdxParser.IsMdxColonMember(member, out mdx, out caption);
        }

        public static bool IsMdxColonSet(string member, out string mdx, out string caption)
        {
            return MdxParser.IsMdxColonSet(member, out mdx, out caption);
        }

        public static string CreateWithColonExpression(string expression)
        {
            return MdxParser.CreateWithColonExpression(expression);
        }

        public static bool IsWithColonExpression(string text, out string expression)
        {
            return MdxParser.IsWithColonExpression(text, out expression);
        }

        #endregion // "MDX Parsing"

        #region Global Cube

        /// <summary>
        /// Writes a Create Global Cube statement: the cube name, storage path and source cube, then
        /// one Measure line per selected measure. Next comes one Dimension line per rows dimension
        /// other than the measures hierarchy, with an optional parenthesised list of levels and
        /// members. Optionally, the unused hierarchies of the used dimensions follow, marked
        /// Hidden. com is empty for the first entry and "," after it, so entries are
        /// comma-separated across measures, dimensions and hidden hierarchies alike.
        /// </summary>
        public string CreateGlobalCube(Connection conn, Cube cube)
        {
            var q = CreateQuery(this._de, cube.Report);
            var str = new StringBuilder();
            str.AppendLine("Create Global Cube [" + cube.Name + "]");
            str.AppendLine("Storage '" + cube.Path + "'");
            str.AppendLine("From [" + conn.Cube.Value + "]");
            str.AppendLine("(");
            var com = "";
            foreach (var item in cube.Report.MeasuresDimension.MemberSelections)
            {
                str.AppendLine(com + "Measure " + GetCubeMeasureUniqueName(_de, conn, item.Item));
                com = ",";
            }

            foreach (var dim in cube.Report.Axes[Axes.Rows].Dimensions)
            {
                if (dim.UniqueName == cube.Report.MeasuresHierarchyUniqueName)
                {
                    continue;
                }

                str.AppendLine(com + "Dimension " + GetCubeUniqueName(conn, dim));
                // Selections are split by item type: Level items name levels to keep, while Member
                // and custom items name members to keep. Other item types are ignored.
                var levelSelections = dim.MemberSets
                    .SelectMany(set => set.MemberSelections, (set, sel) => sel)
                    .Where(sel => sel.Item is Level).ToList();

                var memberSelections = dim.MemberSets
                    .SelectMany(set => set.MemberSelections, (set, sel) => sel)
                    .Where(sel => sel.Item is Member || sel.Item is CustomSelectionItem).ToList();

                if (levelSelections.Count > 0 || memberSelections.Count > 0)
                {
                    var levcom = "";
                    str.AppendLine("(");
                    // When levels were listed explicitly, member selections do not add the full
                    // level list.
                    var alllev = false;
                    if (levelSelections.Count > 0)
                    {
                        foreach (var lvl in levelSelections)
                        {
                            str.AppendLine(levcom + " Level [" + _de.GetLevelProp(conn, lvl.Item.UniqueName, "LEVEL_NAME") + "]");
                            levcom = ",";
                        }

                        alllev = true;
                    }

                    if (memberSelections.Count > 0)
                    {
                        // With only member selections, every level of the hierarchy is listed
                        // first, ordered by LEVEL_NUMBER parsed as an integer, before the members.
                        if (!alllev)
                        {
                            foreach (var hiel in _de.GetHierLevels(conn, dim.UniqueName).OrderBy(l => Convert.ToInt32(l["LEVEL_NUMBER"])))
                            {
                                str.AppendLine(levcom + " Level [" + hiel["LEVEL_NAME"] + "]");
                                levcom = ",";
                            }
                        }

                        foreach (var mem in memberSelections)
                        {
                            // A selection can resolve to several unique names, for example a
                            // custom range, and each one gets its own Member line.
                            foreach (var sel in q.GetSelectionUniqueNames(dim, mem, false))
                            {
                                str.AppendLine(levcom + " Member " + sel);
                                levcom = ",";
                            }
                        }
                    }

                    str.AppendLine(")");
                }
                com = ",";
            }

            // For each distinct dimension (by DIMENSION_UNIQUE_NAME) behind the rows hierarchies,
            // every other hierarchy of that dimension not already on rows is listed as Hidden.
            // These lookups use cube.Connection while the rest of the statement uses conn.
            if (cube.HideUnusedHierarchiesInUsedDimensions)
            {
                var dimH = new HashSet<string>(cube.Report.Axes[Axes.Rows].Dimensions.Select(dd => dd.UniqueName));
                var hiers = _de.GetHierarchiesIncludingHidden(cube.Connection);

                // Hidden Hierarchies
                foreach (var un in cube.Report.Axes[Axes.Rows].Dimensions.Where(dim => dim.UniqueName != cube.Report.MeasuresHierarchyUniqueName).Select(dim => _de.GetHierProp(cube.Connection, dim.UniqueName, "DIMENSION_UNIQUE_NAME")).Distinct())
                {
                    foreach (var h in hiers.Where(h => h["DIMENSION_UNIQUE_NAME"] == un))
                    {
                        var huname = h["HIERARCHY_UNIQUE_NAME"];
                        if (!dimH.Contains(huname))
                        {
                            str.AppendLine(com + "Dimension " + GetCubeUniqueName(conn, huname) + " Hidden");
                            com = ",";
                        }
                    }
                }
            }

            str.AppendLine(")");
            return (str.ToString());
        }

        /// <summary>
        /// Looks up MEASURE_NAME and qualifies it by the cube: a measure named Sales on cube C
        /// gives [C].[Sales].
        /// </summary>
        private static string GetCubeMeasureUniqueName(DataAccessorBase de, Connection conn, SelectionItem item)
        {
            var measurUN = de.GetMeasureProp(conn, item.UniqueName, "MEASURE_NAME");
            return GetCubeUniqueName(conn, ("[" + measurUN + "]"));
        }

        private static string GetCubeUniqueName(Connection conn, Dimension dim)
        {
            return GetCubeUniqueName(conn, dim.UniqueName);
        }

        /// <summary>
        /// Prefixes the bracketed cube name from the connection to the unique name.
        /// </summary>
        private static string GetCubeUniqueName(Connection conn, string uniqueName)
        {
            return ("[" + conn.Cube.Value + "]." + uniqueName);
        }

        #endregion // "Global Cube"

        /// <summary>
        /// -1 marks a report driven by a full MDX override, whose axis count is not derived from
        /// its axes.
        /// </summary>
        internal static int GetSelectAxisCount(Report rep)
        {
            if (!string.IsNullOrEmpty(rep.MdxOverride))
            {
                return -1;
            }
            else
            {
                return Query.GetSelectAxisCount(rep);
            }
        }

        /// <summary>
        /// Wraps text in double quotes, doubling any inner double quotes: He said "hi" becomes "He
        /// said ""hi""". Null or empty input gives "" (two quote characters).
        /// </summary>
        internal static string QuoteString(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                str = str.Replace("\"", "\"\"");
            }

            return "\"" + str + "\"";
        }

        /// <summary>
        /// Splits hand-written MDX into WITH and SELECT parts. If the text starts with WITH, the
        /// SELECT keyword must be preceded by whitespace or one of } ) ] and followed by whitespace
        /// or one of { ( [. For WITH MEMBER [M].[x] AS 1 SELECT {..} ON 0 FROM [C], With becomes
        /// MEMBER [M].[x] AS 1 (the space before SELECT included) and Select starts at SELECT. Text
        /// without a leading WITH is all Select.
        /// </summary>
        private static MdxSelectInstruction CreateSelectInstruction(string mdx)
        {
            string With = null, Select = null;
            var match = Regex.Match(mdx, @"^\s*with\s", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var matchFrom = Regex.Match(mdx, @"[\s\}\)\]]select[\s\{\(\[]", RegexOptions.IgnoreCase);
                With = mdx.Substring(match.Index + match.Length, matchFrom.Index - match.Index - match.Length + 1);
                Select = mdx.Substring(matchFrom.Index + 1);
            }
            else
            {
                Select = mdx;
            }

            return new MdxSelectInstruction(Select, With);
        }

        /// <summary>
        /// Renders a custom instruction. Plain MdxInstruction text is returned verbatim, with no
        /// variables added. A SELECT instruction gets a WITH block whenever it has its own WITH
        /// text or the connection has session calculations; the calculations are written first,
        /// then the instruction's own definitions, then the SELECT. Variables are appended at the
        /// end. Drillthrough return-clause instructions render only that clause, and any other type
        /// throws.
        /// </summary>
        public string GenerateMdx(Connection conn, CustomInstruction instruction)
        {
            if (instruction is MdxInstruction)
            {
                return ((MdxInstruction)instruction).Mdx;
            }

            if (instruction is MdxSelectInstruction)
            {
                var mdxSelect = (MdxSelectInstruction)instruction;
                var mdx = new StringBuilder();
                var sessConn = GetSessionWithCalculations(this._de, conn);
                if (!mdxSelect.With.IsNullOrEmpty() || sessConn != null)
                {
                    mdx.Append("With ");

                    if (sessConn != null)
                    {
                        WriteWithCalculations(this._de, conn, sessConn, mdx);
                    }

                    if (!string.IsNullOrEmpty(mdxSelect.With))
                    {
                        mdx.Append(mdxSelect.With);
                    }

                    mdx.AppendLine();
                    mdx.Append(mdxSelect.Select);
                }
                else
                {
                    mdx.Append(mdxSelect.Select);
                }

                WriteVariables(this._de, conn, mdx);
                return mdx.ToString();
            }

            if (instruction is MdxDrillthroughReturnClauseInstruction)
            {
                var drillthrough = (MdxDrillthroughReturnClauseInstruction)instruction;
                var mdx = GenerateDrillthroughReturnClauseMdx(conn, drillthrough.Definition);
                return mdx;
            }
            throw new NotImplementedException("Unknown Instruction Type " + instruction?.GetType().FullName);
        }

        /// <summary>
        /// Returns the session connection only when the provider lacks CUSTOM_CALCULATION_SUPPORT,
        /// supports WITH_MEMBERS_SUPPORT, a session connection exists, and it holds at least one
        /// script. If either provider check fails, TryGetSessionConnection is never called because
        /// &amp;&amp; stops early, and the result stays null. If there are zero scripts it is reset
        /// to null.
        /// </summary>
        internal static SessionConnection GetSessionWithCalculations(DataAccessorBase de, Connection conn)
        {
            SessionConnection sessionConnection = null;
            if (!de.GetProviderSupportsProp(conn, "CUSTOM_CALCULATION_SUPPORT")
                && de.GetProviderSupportsProp(conn, "WITH_MEMBERS_SUPPORT")
                && de.TryGetSessionConnection(conn, out sessionConnection)
                && sessionConnection.MdxObjectScripts.Count == 0)
            {
                sessionConnection = null;
            }

            return sessionConnection;
        }

        /// <summary>
        /// Writes each session calculation in ascending Order, one per line, in cubeless
        /// non-session form so each fits inside a WITH clause.
        /// </summary>
        internal static void WriteWithCalculations(DataAccessorBase de, Connection conn, SessionConnection sessConn, StringBuilder sb)
        {
            var scripts = sessConn.MdxObjectScripts.Values.OrderBy(c => c.Order);
            foreach (var calculation in scripts)
            {
                var mdx = GenerateMdxScript(de, conn, calculation, false, false);
                sb.AppendLine(mdx);
            }
        }

        /// <summary>
        /// Refreshes the report's variable values before writing its active variables.
        /// </summary>
        internal static void WriteVariables(DataAccessorBase DataEngine, Report Report, StringBuilder sbMdx)
        {
            // Refresh the variable results
            DataEngine.UpdateVariableValues(Report);
            WriteVariables(DataEngine, Report.Connection, Report.ActiveVariables, sbMdx);
        }

        /// <summary>
        /// Refreshes the connection's variable values before writing its active variables.
        /// </summary>
        internal static void WriteVariables(DataAccessorBase DataEngine, Connection Conn, StringBuilder sbMdx)
        {
            // Refresh the variable results
            DataEngine.UpdateVariableValues(Conn);
            WriteVariables(DataEngine, Conn, Conn.ActiveVariables, sbMdx);
        }

        /// <summary>
        /// Appends a variable clause after the query. Nothing is written when the provider lacks
        /// VARIABLES support or there are no variables. The clause keyword depends on the
        /// connection type; one type returns with nothing, and unlisted types throw
        /// NotImplementedException. The first entry is preceded by the keyword and later ones by a
        /// comma. Only variables with a defined, non-null value array produce entries, and null
        /// values inside the array are skipped.
        /// </summary>
        private static void WriteVariables(DataAccessorBase DataEngine, Connection Conn, IEnumerable<Variable> Variables, StringBuilder sbMdx)
        {
            if (!DataEngine.GetProviderSupportsProp(Conn, "VARIABLES") || !Variables.Any())
            {
                return;
            }

            var definedVariables = new HashSet<string>();
            string props;
            switch (Conn.Type)
            {
                case ConnectionType.SapBW:
                case ConnectionType.SAP_BW_Offline:
                    props = "SAP VARIABLES";
                    break;
                case ConnectionType.Essbase:
                    return;
                default:
                    throw new NotImplementedException();
            }

            var sep = " " + props;
            foreach (var v in Variables)
            {
                if (v.ValueDefined)
                {
                    var val = v.ValueArray;
                    if (val != null)
                    {
                        var name = v.Name;
                        var include = v.Include.Value;
                        var comp = v.Comparison.Value;
                        // Range comparisons pair the two value arrays index by index up to the
                        // shorter one. Between values [1,5] and [3,9] on variable V give [V]
                        // INCLUDING 1 : 3, [V] INCLUDING 5 : 9.
                        if (comp == ComparisonOperators.Between || comp == ComparisonOperators.NotBetween)
                        {
                            if (comp == ComparisonOperators.NotBetween)
                            {
                                // NotBetween is written as the opposite INCLUDING/EXCLUDING
                                // over the same range.
                                include = !include;
                            }

                            if (v.Value2Defined)
                            {
                                var val2 = v.Value2Array;
                                if (val2 != null)
                                {
                                    for (var i = 0; i < val.Length && i < val2.Length; i++)
                                    {
                                        var vval = val.GetValue(i);
                                        var vval2 = val2.GetValue(i);

                                        if (vval != null && vval2 != null)
                                        {
                                            sbMdx.Append(sep + " " + EscapeVariableName(name) + " " + GetVariableInclude(include)
                                                                    + " " + GetVariableValue(DataEngine, vval) + " : " + GetVariableValue(DataEngine, vval2));
                                            sep = ",";
                                            definedVariables.Add(name);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Other comparisons write one entry per non-null value, using the
                            // operator from GetVariableComparison; an operator it does not map
                            // contributes nothing.
                            foreach (var vval in val)
                            {
                                if (vval != null)
                                {
                                    sbMdx.Append(sep + " " + EscapeVariableName(name) + " " + GetVariableInclude(include)
                                                            + " " + GetVariableComparison(comp) + " " + GetVariableValue(DataEngine, vval));
                                    sep = ",";
                                    definedVariables.Add(name);
                                }
                            }
                        }
                    }
                }
            }

            var missingMandatoryVariables = DataEngine.GetVariables(Conn)
                .Where(v => AccessorBase.SchemaStringToBool(v["MANDATORY"]))
                .Select(v => v["VARIABLE_NAME"]).ToList();

            missingMandatoryVariables.RemoveAll(v => definedVariables.Contains(v));
        }

        /// <summary>
        /// Names already enclosed in square brackets are kept; anything else is bracketed, so
        /// Region becomes [Region].
        /// </summary>
        private static string EscapeVariableName(string name)
        {
            if (!string.IsNullOrEmpty(name) && name[0] == '[' && name[name.Length - 1] == ']')
            {
                return name;
            }

            return "[" + name + "]";
        }

        private static string GetVariableInclude(bool include)
        {
            return include ? "INCLUDING" : "EXCLUDING";
        }

        /// <summary>
        /// Only the six simple comparison operators map to symbols; any other value, such as
        /// Between, yields null.
        /// </summary>
        private static string GetVariableComparison(ComparisonOperators comp)
        {
            switch (comp)
            {
                case ComparisonOperators.EqualTo:
                    return "=";
                case ComparisonOperators.GreaterThan:
                    return ">";
                case ComparisonOperators.GreaterThanOrEqualTo:
                    return ">=";
                case ComparisonOperators.LessThan:
                    return "<";
                case ComparisonOperators.LessThanOrEqualTo:
                    return "<=";
                case ComparisonOperators.NotEqualTo:
                    return "<>";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Formats one variable value. Strings that are member unique names stay unquoted, and
        /// other strings are single-quoted with doubled quotes. Doubles use the invariant culture,
        /// so 2.5 is "2.5" even where the decimal separator is a comma. DateTimes use the
        /// yyyy-MM-dd HH:mm:ss pattern, and booleans become 1 or 0. Other IFormattable values use
        /// the invariant culture, and everything else uses ToString.
        /// </summary>
        private static string GetVariableValue(DataAccessorBase de, object val)
        {
            if (val == null)
            {
                return "NULL";
            }

            if (val.GetType() == typeof(string))
            {
                var sval = (string)val;
                if (de.IsMemberUniqueName(sval))
                {
                    return sval;
                }

                return "'" + sval.Replace("'", "''") + "'";
            }

            if (val.GetType() == typeof(double))
            {
                var dval = (double)val;
                return dval.ToString(CultureInfo.InvariantCulture);
            }

            if (val.GetType() == typeof(DateTime))
            {
                var dval = (DateTime)val;
                return dval.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            if (val.GetType() == typeof(bool))
            {
                return (bool)val ? "1" : "0";
            }

            if (val is IFormattable ival)
            {
                return ival.ToString(null, CultureInfo.InvariantCulture);
            }

            return val.ToString();
        }

        /// <summary>
        /// Lists the time-calculation templates. Their MDX holds the placeholders __XL3AGG__,
        /// __XL3LEVEL__, __XL3DATE__, __XL3MEASURE__ and __XL3COUNT__, which
        /// ResolveMdxCalculationTemplate fills later. Time detection runs only when shortcut
        /// functions are allowed. A time hierarchy exists if the settings name one or any
        /// hierarchy's DIMENSION_TYPE parses to 1. Each year, quarter or month flag also needs a
        /// configured level or a level whose LEVEL_TYPE matches the predicate. These schema values
        /// must parse as integers.
        /// </summary>
        internal static List<MdxCalculationTemplate> GetMdxCalculationTemplates(DataAccessorBase de, Connection conn, SessionCalculationSettings calcSettings, bool inContextOfReport, bool allowTimeShortcutFunctions)
        {
            calcSettings = calcSettings ?? new SessionCalculationSettings();
            var lst = new List<MdxCalculationTemplate>();
            var usingGenerate = de.GetProviderSupportsProp(conn, "NON_EMPTY_FUNC");

            bool hasTime, hasLevelYears, hasLevelQuarters, hasLevelMonths;
            if (allowTimeShortcutFunctions)
            {
                var hierarchies = de.GetHierarchies(conn);
                var levels = de.GetLevels(conn);

                // Time Properties
                hasTime = !string.IsNullOrEmpty(calcSettings.TimeHierarchy) || hierarchies.Any(hier => int.Parse(hier["DIMENSION_TYPE"], CultureInfo.InvariantCulture) == 1);
                hasLevelYears = hasTime && (!string.IsNullOrEmpty(calcSettings.YearsLevel) || levels.Any(lvl => LevelTypes.IsYears(int.Parse(lvl["LEVEL_TYPE"], CultureInfo.InvariantCulture))));
                hasLevelQuarters = hasTime && (!string.IsNullOrEmpty(calcSettings.QuartersLevel) || levels.Any(lvl => LevelTypes.IsQuarters(int.Parse(lvl["LEVEL_TYPE"], CultureInfo.InvariantCulture))));
                hasLevelMonths = hasTime && (!string.IsNullOrEmpty(calcSettings.MonthsLevel) || levels.Any(lvl => LevelTypes.IsMonths(int.Parse(lvl["LEVEL_TYPE"], CultureInfo.InvariantCulture))));
            }
            else
            {
                hasLevelMonths = hasLevelQuarters = hasLevelYears = hasTime = false;
            }

            // Generic periods-to-date form, used for YTD, QTD or MTD whenever the matching
            // shortcut level was not detected.
            var AggPTDMDX = "__XL3AGG__(PeriodsToDate( __XL3LEVEL__, __XL3DATE__.CurrentMember ), __XL3MEASURE__)";

            // YTD
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.YearToDate, hasLevelYears ? "__XL3AGG__(Ytd(), __XL3MEASURE__)" : AggPTDMDX, levelType: LevelTypes.IsYears));

            // QTD
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.QuarterToDate, hasLevelQuarters ? "__XL3AGG__(Qtd(), __XL3MEASURE__)" : AggPTDMDX, levelType: LevelTypes.IsQuarters));

            // MTD
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.MonthToDate, hasLevelMonths ? "__XL3AGG__(Mtd(), __XL3MEASURE__)" : AggPTDMDX, levelType: LevelTypes.IsMonths));

            // PTD Each
            if (hasLevelYears && hasLevelQuarters && hasLevelMonths)
            {
                lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PeriodsToDate, AggPTDMDX));
            }

            // Without a detected time hierarchy, the window is spelled out as a range ending at
            // the current member. For count 3 that is {d.CurrentMember.Lag(2):d.CurrentMember},
            // covering the current member and the two before it.
            var lastPeriodsParam = hasTime
                ? "LastPeriods(__XL3COUNT__)"
                : "{__XL3DATE__.CurrentMember.Lag(__XL3COUNT__ - 1):__XL3DATE__.CurrentMember}";

            // Moving Average
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.RollingAverage, "Avg(" + lastPeriodsParam + ", __XL3MEASURE__)"));

            // Moving Total
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.RollingTotal, "__XL3AGG__(" + lastPeriodsParam + ", __XL3MEASURE__)"));

            // Total to Date
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.RunningTotal, "__XL3AGG__({NULL:__XL3DATE__.CurrentMember}, __XL3MEASURE__)"));

            // Running Total
            if (inContextOfReport)
            {
                lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.RunningTotalInReport, "RUNNINGTOTAL(__XL3DATE__,__XL3MEASURE__)", isReportCalc: true));
            }

            // Opening
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.OpeningValue, "(__XL3MEASURE__, OpeningPeriod(__XL3LEVEL__))"));

            // Opening Non Empty
            if (usingGenerate)
            {
                lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.OpeningValueNonEmpty, "(__XL3MEASURE__, Head( NonEmpty( Descendants( __XL3DATE__.CurrentMember, __XL3LEVEL__), __XL3MEASURE__), 1).Item(0))"));
            }

            // Closing
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.ClosingValue, "(__XL3MEASURE__, ClosingPeriod (__XL3LEVEL__))"));

            // Closing Non Empty
            if (usingGenerate)
            {
                lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.ClosingValueNonEmpty, "(__XL3MEASURE__, Tail( NonEmpty( Descendants( __XL3DATE__.CurrentMember, __XL3LEVEL__), __XL3MEASURE__), 1).Item(0))"));
            }

            // Shared building blocks: the value at the previous member, and the value at the same
            // position one period of the chosen level back.
            var PrevMemberMDX = "__XL3DATE__.CurrentMember.PrevMember";
            var ParallelPeriodsMDX = "ParallelPeriod(__XL3LEVEL__, 1, __XL3DATE__.CurrentMember)";
            var PrevMDX = "(__XL3MEASURE__, " + PrevMemberMDX + ")";
            var ParaMDX = "(__XL3MEASURE__, " + ParallelPeriodsMDX + ")";

            // Prior Period
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PreviousPeriod, PrevMDX));

            // Prior Period Indicator
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PreviousPeriodDelta, "(__XL3MEASURE__) - " + PrevMDX));

            // Prior Period Indicator Percent
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PreviousPeriodDeltaPct, "IIf( " + PrevMDX + " = 0, NULL, ((__XL3MEASURE__) - " + PrevMDX + ") / " + PrevMDX + " )", "0.00%"));

            // Parallel Period Last Year
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PreviousYear, ParaMDX, levelType: LevelTypes.IsYears));

            // Parallel Period Last Year Indicator
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PreviousYearDelta, "(__XL3MEASURE__) - " + ParaMDX, levelType: LevelTypes.IsYears));

            // Parallel Period Last Year Indicator Percent
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PreviousYearDeltaPct, "IIf( " + ParaMDX + " = 0, NULL, ((__XL3MEASURE__) - " + ParaMDX + ") / " + ParaMDX + " )", "0.00%", levelType: LevelTypes.IsYears));

            var PTDParaMDX = "__XL3AGG__(PeriodsToDate(__XL3LEVEL__, " + ParallelPeriodsMDX + "), __XL3MEASURE__)";

            // Parallel Year To Date Each
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PreviousYearToDate, PTDParaMDX, levelType: LevelTypes.IsYears));

            // Parallel Quarter To Date Each
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PreviousQuarterToDate, PTDParaMDX, levelType: LevelTypes.IsQuarters));

            // Parallel Month To Date Each
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PreviousMonthToDate, PTDParaMDX, levelType: LevelTypes.IsMonths));

            var ParaPastMDX = "LastPeriods(__XL3COUNT__, " + ParallelPeriodsMDX + ")";

            // Moving Average
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PreviousYearRollingAverage, "Avg(" + ParaPastMDX + ", __XL3MEASURE__)"));

            // Moving Total
            lst.Add(CreateMdxCalculationTemplates(MdxCalculationTemplate.Types.PreviousYearRollingTotal, "__XL3AGG__(" + ParaPastMDX + ", __XL3MEASURE__)"));

            return lst;
        }

        /// <summary>
        /// Thin factory; the level-type predicate, when given, ties the template to levels of that
        /// kind.
        /// </summary>
        private static MdxCalculationTemplate CreateMdxCalculationTemplates(MdxCalculationTemplate.Types type, string mdx, string formatString = null, bool isReportCalc = false, Predicate<int> levelType = null)
        {
            return new MdxCalculationTemplate(type, mdx, formatString, isReportCalc, levelType);
        }

        /// <summary>
        /// Fills a template's placeholders and picks its aggregate. When no aggregate is given, it
        /// starts as None and is refined. A hierarchy is taken from the time level if the template
        /// uses __XL3LEVEL__, otherwise from the time hierarchy if it uses __XL3DATE__. If that
        /// hierarchy is on a used axis and is not measures, its aggregate function is used.
        /// DIMENSION_TYPE 2 forces Sum. A measure whose MEASURE_AGGREGATOR is 0 or 127 also forces
        /// Sum. None becomes Sum when the provider lacks AGGREGATE_MEASURE_EXPR.
        /// </summary>
        internal string ResolveMdxCalculationTemplate(Report rep, MdxCalculationTemplate template, MdxCalculationTemplateArguments args)
        {
            var conn = rep.Connection;
            AggregateTypes aggType;

            if (!args.Aggregate.HasValue)
            {
                aggType = AggregateTypes.None;
                string hier = null;
                var measur = args.Measure;

                // Determine Aggregation
                if (!string.IsNullOrEmpty(args.TimeLevel) && template.Mdx.Contains("__XL3LEVEL__"))
                {
                    hier = this._de.GetLevelProp(conn, args.TimeLevel, "HIERARCHY_UNIQUE_NAME");
                }
                else if (!string.IsNullOrEmpty(args.TimeHierarchy) && template.Mdx.Contains("__XL3DATE__"))
                {
                    hier = args.TimeHierarchy;
                }

                if (hier != null)
                {
                    var dim = rep.FindDimension(hier);
                    if (dim.Closest<Axis>().ID != Axes.Unused && dim.DimensionType != TalmeVio.Data.ReportDefinition.DimensionTypes.Measures)
                    {
                        aggType = dim.AggregateFunction;
                    }
                }

                if (hier != null && int.Parse(this._de.GetHierProp(conn, hier, "DIMENSION_TYPE"), CultureInfo.InvariantCulture) == 2)
                {
                    aggType = AggregateTypes.Sum;
                }
                else if (measur == null && this._de.IsMemberUniqueName(args.ValueExpression))
                {
                    try
                    {
                        var hier2 = this._de.GetMemberProp(conn, args.ValueExpression, "HIERARCHY_UNIQUE_NAME");
                        var mheir = this._de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                        if (hier2 == mheir)
                        {
                            measur = args.ValueExpression;
                        }
                    }
                    catch (MetadataException)
                    {
                    }
                }

                if (measur != null)
                {
                    // A metadata failure while reading the measure's aggregator leaves the
                    // aggregate as already chosen instead of failing the resolution.
                    try
                    {
                        var props = this._de.GetMeasureProps(conn, measur);
                        var aggid = int.Parse(props["MEASURE_AGGREGATOR"], CultureInfo.InvariantCulture);
                        if (aggid == 127 || aggid == 0)
                        {
                            aggType = AggregateTypes.Sum;
                        }
                    }
                    catch (MetadataException)
                    {
                    }
                }
            }
            else
            {
                aggType = args.Aggregate.Value;
            }

            if (aggType == AggregateTypes.None && !this._de.GetProviderSupportsProp(conn, "AGGREGATE_MEASURE_EXPR"))
            {
                aggType = AggregateTypes.Sum;
            }

            // This query exists only to choose the aggregate function's name; since it goes
            // through CreateQuery, it also becomes the query Cancel reaches.
            var q = CreateQuery(this._de, new TalmeVio.Data.ReportDefinition.Report { Connection = conn });
            var agg = MdxSet.GetAggregateFunction(q, aggType);

            // An explicit time member replaces the whole current-member expression; otherwise the
            // time hierarchy's CurrentMember is used.
            var hierarchy = args.TimeMember ?? (args.TimeHierarchy + ".CurrentMember");

            // "__XL3DATE__.CurrentMember" must be replaced before the bare "__XL3DATE__", or the
            // longer pattern would already be broken up. With TimeMember null and TimeHierarchy
            // [Date], it becomes [Date].CurrentMember.
            return template.Mdx
                .Replace("__XL3MEASURE__", args.ValueExpression)
                .Replace("__XL3COUNT__", args.Count.ToString(CultureInfo.InvariantCulture))
                .Replace("__XL3DATE__.CurrentMember", hierarchy)
                .Replace("__XL3DATE__", args.TimeHierarchy)
                .Replace("__XL3LEVEL__", args.TimeLevel)
                .Replace("__XL3AGG__", agg.FunctionName);
        }

        /// <summary>
        /// Every tracked query is made here. It inherits EnableRegisteringWithClause, has its
        /// CalculationsCreated event raised again by this generator, and replaces the query Cancel
        /// reaches.
        /// </summary>
        private Query CreateQuery(DataAccessorBase de, TalmeVio.Data.ReportDefinition.Report rep)
        {
            var query = new Query(de, rep);
            query.EnableRegisteringWithClause = this.EnableRegisteringWithClause;
            query.CalculationsCreated += this.Query_CalculationsCreated;
            this._currentQuery = query;
            return query;
        }

        /// <summary>
        /// Raises the event again with this generator as sender, so subscribers see one source
        /// whichever query registered the calculations.
        /// </summary>
        private void Query_CalculationsCreated(object sender, CalculationsCreatedEventArgs e)
        {
            this.OnCalculationsCreated(e);
        }


        /// <summary>
        /// Raised whenever any query created through CreateQuery reports created calculations.
        /// </summary>
        public event EventHandler<CalculationsCreatedEventArgs> CalculationsCreated;

        protected void OnCalculationsCreated(CalculationsCreatedEventArgs e)
        {
            this.CalculationsCreated?.Invoke(this, e);
        }

        /// <summary>
        /// Only the most recently created tracked query can be cancelled. Before the first one
        /// exists, or after Dispose, this does nothing.
        /// </summary>
        public void Cancel()
        {
            this._currentQuery?.Cancel();
        }

        /// <summary>
        /// Standard dispose pattern. The flag makes repeated calls harmless, and disposing only
        /// drops the query reference without cancelling or disposing the query.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this._currentQuery = null;
                }
                
                this.disposedValue = true;
            }
        }

        /// <summary>
        /// Disposes managed state and suppresses finalization for this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
