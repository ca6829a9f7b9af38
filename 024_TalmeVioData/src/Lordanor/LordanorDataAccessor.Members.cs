/*
 * Fetches, caches and navigates hierarchy members for a data accessor that sends XML dimension
 * queries over HTTP and reads back streamed JSON, and also resolves tags, effective dates, session
 * calculations and command text. GetHierarchyMembers checks the user cache first. On a miss it
 * builds a Descendants query for the hierarchy, PUTs it to Query/dimension, applies any model view
 * restriction and caches the result. CacheHierarchyMembers prefetches many hierarchies in one
 * Query/dimension/multiple request and uses the same cache key format, so later
 * GetHierarchyMembers calls hit the cache. The shared _currentQuery field is set only while a
 * ReportToTupleQueryConvertor is in use and is cleared in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Lordanor.Queries;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Cache;
using System.IO.Compression;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Remoting.Messaging;
using TalmeVio.Collections;
using TalmeVio.Data.Mdx;

namespace TalmeVio.Data.Lordanor
{
    public partial class LordanorDataAccessor : HttpJsonDataAccessorBase, IMdqDataAccessor<MemberInfo, int>, IRelationalAccessor
    {
        #region Public

        /// <summary>
        /// Go and get all members for the provided dimensions and save it to cache for later.
        /// If some members already exist in the cache, then don't go back to the server for them.
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="dims"></param>
        private void CacheHierarchyMembers(Connection conn, List<Dictionary<string, string>> dims)
        {
            // Without this connection property the method does nothing, and each hierarchy is
            // instead loaded on demand by GetHierarchyMembers.
            if (!GetConnectionSupportsProp(conn, "XL3_LORDANOR_DIMMULTIQRY"))
                return;

            var schema = Schemas.Members;
            var pol = GetCachePolicy(conn, schema);
            var hiersToRetrieve = new List<string>();
            foreach (var dim in dims)
            {
                // Each dimension row carries its hierarchies as JSON; a dimension whose
                // hierarchies list is null contributes no request.
                var dimInfo = JsonConvert.DeserializeObject<DimensionInfo>(dim["JSON"]);
                if (dimInfo.hierarchies != null)
                {
                    foreach (var hier in dimInfo.hierarchies)
                    {
                        // An empty hierarchy name is replaced with DefaultHierarchyName so the
                        // unique name always has a hierarchy part.
                        var hierarchy = hier.hierarchyName.IsNullOrEmpty() ? DefaultHierarchyName : hier.hierarchyName;
                        var hierUn = dim["DIMENSION_UNIQUE_NAME"] + "." + FixUniqueNamePart(hierarchy);
                        // The key must match the format used in GetHierarchyMembers, for example
                        // "[Geo].[Region]:" followed by the ConnOverridesUseDimensionKeys value;
                        // otherwise prefetched entries would never be found there.
                        string id = hierUn + ":" + ConnOverridesUseDimensionKeys(conn);
                        // Only whether the entry is present matters here; the cached value itself
                        // is discarded.
                        if (!_UserCache.TryGetValue(conn, schema, id, pol, out HierarchyMembers hierMems))
                        {
                            hiersToRetrieve.Add(hierUn);
                        }
                    }
                }
            }

            // Every hierarchy is already cached, so no request is sent.
            if (hiersToRetrieve.Count == 0) return;

            // The queries are built in the same order as hiersToRetrieve, and the Zip below relies
            // on that positional order.
            var xmls = new List<string>();
            foreach (var hier in hiersToRetrieve)
            {
                var xml = ToXml(CreateQueryGenerator(conn).CreateDimensionQuery(hier, "*", RelationshipTypes.Descendants), false);
                xmls.Add(xml);
            }
            // All the XML queries go as one list in a single PUT body.
            var config = new RequestConfiguration() { method = HttpMethod.Put, data = xmls };
            ConfigureCommandRequest(config, conn);

            _logger.Debug("Running Json request to {path} on {conn} with dimensions {dims}", "Query/dimension/multiple", conn, hiersToRetrieve);
            _logger.Verbose("Running Json request to {path} on {conn} with queries {queries}", "Query/dimension/multiple", conn, xmls);
            List<HierarchyMembers> results;
            using (_logger.DebugTimer("Running Json request to {path} on {conn}", "Query/dimension/multiple", conn).WithName("LordanorDataAccessor.CacheHierarchyMembers.JsonRequest"))
            {
                try
                {
                    // The reader gets the same hierarchy list, and its HierarchyMembers results
                    // are paired with that list by position.
                    results = JsonRequestStream(conn, "Query/dimension/multiple", jtr =>
                    {
                        var reader = CreateMultipleDimensionQueryReader(conn, hiersToRetrieve, jtr);
                        reader.Read();
                        return reader.HierarchyMembers;
                    }, config);
                }
                catch (Exception ex)
                {
                    // The outer message gives only the hierarchy count, while the inner exception
                    // lists the hierarchy names and keeps the original error.
                    throw new MetadataException(string.Format("Error getting members of {0} hierarchies: {1}", hiersToRetrieve.Count, ex.Message), new ApplicationException("Retrieving " + hiersToRetrieve.Join(",") + ".", ex));
                }
            }
            // Zip stops at the shorter sequence, so if fewer results come back, the trailing
            // hierarchies are simply not cached.
            foreach ((string dm, HierarchyMembers mem) in hiersToRetrieve.Zip(results, (h, m) => (h, m)))
            {
                // Same key format as the lookup above, so the cache check and the store agree.
                var skey = dm + ":" + ConnOverridesUseDimensionKeys(conn);

                // The restriction is applied before caching, so the cached copy is already trimmed
                // to the model view.
                if (TryGetModelViewInfo(conn, out var mv)) 
                {
                    RestrictMembersForModelView(conn, dm, mem, mv);
                }

                TryCacheValue(conn, pol, schema, skey, mem);
            }
        }
        #endregion

        #region IMdqDataAccessor<MemberInfo,Hierarchy,HierarchyLevel<MemberInfo, int> Members

        /// <summary>
        /// Explicit interface members forward to the internal methods so callers inside the class
        /// get the concrete HierarchyMembers type.
        /// </summary>
        HierarchyMembers<MemberInfo, int> IMdqDataAccessor<MemberInfo, int>.GetHierarchyMembers(Connection conn, string hierarchy)
        {
            return GetHierarchyMembers(conn, hierarchy);
        }

        HierarchyMembersNavigator<MemberInfo, int> IMdqDataAccessor<MemberInfo, int>.GetHierarchyMemberNavigator(Connection conn, string hierarchy)
        {
            return GetHierarchyMemberNavigator(conn, hierarchy);
        }

        Dictionary<string, string> IMdqDataAccessor<MemberInfo, int>.CreateMember(Connection conn, string hierarchy, MemberInfo member)
        {
            return CreateMember(conn, hierarchy, member);
        }

        /// <summary>
        /// Virtual, so a derived accessor can replace how members are loaded.
        /// </summary>
        internal virtual HierarchyMembers GetHierarchyMembers(Connection conn, string hierarchy)
        {
            var schema = Schemas.Members; // Get the Members cache schema
            var pol = GetCachePolicy(conn, schema); // Get priority policy for cache items

            string id = hierarchy + ":" + ConnOverridesUseDimensionKeys(conn); // Make cache key for hierarchy + use key settings

            // Check cache
            if (_UserCache.TryGetValue(conn, schema, id, pol, out HierarchyMembers hierMems))
                return hierMems;

            // Not in the cache. Get them from the server
            var xml = ToXml(CreateQueryGenerator(conn).CreateDimensionQuery(hierarchy, "*", RelationshipTypes.Descendants), false);
            // The single query is sent as the PUT body to the Query/dimension endpoint.
            var config = new RequestConfiguration() { method = HttpMethod.Put, data = xml };
            ConfigureCommandRequest(config, conn);

            _logger.Verbose("Running Json request to {path} on {conn} with dimension query {xml}", "Query/dimension", conn, xml);
            using (_logger.DebugTimer("Running Json request to {path} on {conn}", "Query/dimension", conn).WithName("LordanorDataAccessor.GetHierarchyMembers.JsonRequest"))
            {
                try
                {
                    hierMems = JsonRequestStream(conn, "Query/dimension", jtr =>
                    {
                        var reader = CreateDimensionQueryReader(conn, hierarchy, jtr);
                        reader.Read();
                        return reader.HierarchyMembers;
                    }, config);
                }
                catch (Exception ex)
                {
                    // Any failure during the request or the JSON read is wrapped so callers see a
                    // MetadataException that names the hierarchy.
                    throw new MetadataException("Error getting members of hierarchy " + hierarchy + ".", ex);
                }
            }
            // Applied before caching, so later cache hits return the restricted member set.
            if (TryGetModelViewInfo(conn, out var mv))
            {
                RestrictMembersForModelView(conn, hierarchy, hierMems, mv);
            }

            // Now stash it in the cache
            TryCacheValue(conn, pol, schema, id, hierMems);
            return hierMems;
        }

        /// <summary>
        /// Builds a new navigator on each call, over the cached or freshly loaded members.
        /// </summary>
        internal HierarchyMembersNavigator<MemberInfo, int> GetHierarchyMemberNavigator(Connection conn, string hierarchy)
        {
            return new HierarchyMembersNavigator<MemberInfo, int>(GetHierarchyMembers(conn, hierarchy));
        }

        /// <summary>
        /// Both overloads ignore the report and the connection and decide only from the member's
        /// own dates.
        /// </summary>
        internal bool IsCurrent(Report rep, MemberInfo memInfo)
        {
            return IsCurrent(rep.Connection, memInfo);
        }

        internal bool IsCurrent(Connection conn, MemberInfo memInfo)
        {
            return IsCurrent(memInfo);
        }

        private static bool IsCurrent(MemberInfo memInfo)
        {
            // A missing StartDate counts as MinValue and a missing EndDate as MaxValue, so an
            // undated member is current. Both bounds are inclusive, so a member ending today is
            // still current.
            return memInfo.StartDate.GetValueOrDefault(DateTime.MinValue) <= DateTime.Today && memInfo.EndDate.GetValueOrDefault(DateTime.MaxValue) >= DateTime.Today;
        }

        #endregion

        #region IMdqDataAccessor<MemberInfo,Hierarchy,HierarchyLevel<MemberInfo, int> Tags

        /// <summary>
        /// The result follows the order of the keys in TAG_IDS, with each key resolved through the
        /// hierarchy's key lookup.
        /// </summary>
        public override List<Dictionary<string, string>> GetTagMembers(Connection conn, string hierarchy, string tag)
        {
            var tagKeys = GetTagKeys(conn, hierarchy, tag);

            var hierMems = GetHierarchyMembers(conn, hierarchy);

            return tagKeys.Select(k => CreateMember(conn, hierarchy, hierMems.memberLookupByKey[k])).ToList();
        }

        internal List<int> GetTagKeys(Connection conn, string hierarchy, string tag)
        {
            var tagName = FixAttributeName(tag, hierarchy);

            // A tag row that can't be found is an error, not an empty result.
            if (!TryGetOlapRow(conn, TagsSchema, tagName, 3, out var tagMem))
            {
                throw new MetadataException("Could not find tag " + tag + " in " + hierarchy);
            }

            List<int> keys = new List<int>();
            // TAG_IDS is a comma-separated list of integers in invariant format, for example
            // "12,40" gives [12, 40]. An empty value gives an empty list, and a non-numeric entry
            // makes int.Parse throw.
            var tagIds = tagMem["TAG_IDS"];
            if (!tagIds.IsNullOrEmpty())
            {
                keys.AddRange(tagIds.Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)));
            }

            return keys;
        }

        /// <summary>
        /// Builds a tag row from the server: the unique name must have exactly three parts, which
        /// are dimension, hierarchy and tag.
        /// </summary>
        private Dictionary<string, string> RetrieveTag(Connection conn, string tagUn)
        {
            // Get hierarchy name and tag name from tag unique name
            if (!MdxParser.TryParseUniqueNameParts(tagUn, out var uniqueNameParts, true) || uniqueNameParts.Length != 3)
                throw new InvalidOperationException("Invalid unique name " + tagUn);
            string hierarchy = FixUniqueNameParts(uniqueNameParts[0], uniqueNameParts[1]); // dim + hier
            string tag = uniqueNameParts[2];

            // Get all members belonging to the tag from server
            var xml = ToXml(CreateQueryGenerator(conn).CreateDimensionTagQuery(hierarchy, tag, RelationshipTypes.Self), false);
            var config = new RequestConfiguration() { method = HttpMethod.Put, data = xml };
            ConfigureCommandRequest(config, conn);
            var keys = new List<int>();

            _logger.Verbose("Running Json request to {path} on {conn} with dimension query {xml}", "Query/dimension", conn, xml);
            using (_logger.DebugTimer("Running Json request to {path} on {conn}", "Query/dimension", conn).WithName("LordanorDataAccessor.RetrieveTag.JsonRequest"))
            {
                // Keys are collected through the closure, so the callback returns 0 only to
                // satisfy JsonRequestStream's result type.
                JsonRequestStream(conn, "Query/dimension", jtr =>
                {
                    var reader = CreateDimensionQueryReader(conn, hierarchy, jtr);
                    reader.ReadToFlatList();

                    keys.AddRange(reader.HierarchyMembers.members.Select(m => m.Key));
                    return 0;
                }, config);
            }

            // Return the tag
            var memberInfo = CreateMetadataDictionary();

            memberInfo["UNIQUE_NAME"] = tagUn;
            memberInfo["HIERARCHY_UNIQUE_NAME"] = hierarchy;
            memberInfo["TAG_NAME"] = tag;
            // Writes TAG_IDS in the same invariant comma-separated format that GetTagKeys parses
            // back.
            memberInfo["TAG_IDS"] = keys.Select(k => k.ToString(CultureInfo.InvariantCulture)).Join(",");

            return memberInfo;
        }

        /// <summary>
        /// Changes hierarchy members in place. Only a hidden dimension whose DIMENSION_TYPE is 2 is
        /// cut down to at most one member; any other model view rule leaves the members unchanged.
        /// </summary>
        private void RestrictMembersForModelView(Connection conn, string hierarchy, HierarchyMembers hierMems, ModelViewInfo view)
        {
            if (!MdxParser.TryParseUniqueNameParts(hierarchy, out var uniqueNameParts, true))
                throw new InvalidOperationException("Invalid unique name " + hierarchy);

            string dim = uniqueNameParts[0];
            string hier = uniqueNameParts[1];

            // Get modelview rule to this dimension/hierarchy
            TryGetHiearchy(view.modelViewDimensions, dim, hier, out var mvDim);

            // No restrictions - return all members
            if (mvDim == null) return;

            // Restriction affects only a single member
            var dimProps = GetDimProps(conn, FixHierarchyName(dim));

            if (mvDim.axis == ViewAxis.Hidden && int.Parse(dimProps["DIMENSION_TYPE"], CultureInfo.InvariantCulture) == 2) // hidden measures only
            {
                MemberInfo single = null;
                // A member name in the query spec takes precedence over a member key; if neither
                // is set, single stays null.
                if (!mvDim.querySpec.memberName.IsNullOrEmpty())
                {
                    hierMems.memberLookupByName.TryGetValue(mvDim.querySpec.memberName, out single);
                }
                else if (!mvDim.querySpec.memberKey.IsNullOrEmpty())
                {
                    hierMems.memberLookupByKey.TryGetValue(int.Parse(mvDim.querySpec.memberKey, CultureInfo.InvariantCulture), out single);
                }

                // Update members returned from web server
                hierMems.members = new MemberInfo[0];
                hierMems.memberLookupByKey.Clear();
                hierMems.memberLookupByName.Clear();
                hierMems.memberLookupByCaption.Clear();

                if (single != null)
                {
                    // The kept member is detached from its parent and children so navigation can't
                    // reach members that have been removed.
                    single.parent = null; // no longer have accesss to parent
                    single.children?.Clear();

                    hierMems.members = new[] { single }; // Replace all members with the single measure
                    // Adding can't hit duplicates because all three lookups were cleared just
                    // above.
                    hierMems.memberLookupByKey.Add(single.Key, single);
                    hierMems.memberLookupByName.Add(single.Name, single);
                    hierMems.memberLookupByCaption.Add(single.Caption, single);
                }
            }
        }

        /// <summary>
        /// A rule matches when the dimension name matches and either the hierarchy name matches
        /// exactly, or the rule has no hierarchy name and the requested hierarchy is empty or
        /// DefaultHierarchyName. The &amp;&amp; binds tighter than ||, which gives this grouping.
        /// </summary>
        internal bool TryGetHiearchy(IEnumerable<ModelViewDimensionInfo> objects, string dim, string hier, out ModelViewDimensionInfo obj)
        {
            obj = objects.FirstOrDefault(d => d.dimensionName == dim && (d.hierarchyName == hier || d.hierarchyName.IsNullOrEmpty() && (hier.IsNullOrEmpty() || hier == DefaultHierarchyName)));
            return obj != null;
        }

        #endregion

        #region Private

        /// <summary>
        /// Both generator overloads pass false for the editing-context-overlays-only flag.
        /// </summary>
        private Queries.QueryGenerator CreateQueryGenerator(Report rep)
        {
            return new Queries.QueryGenerator(this, rep, false);
        }

        private Queries.QueryGenerator CreateQueryGenerator(Connection conn)
        {
            var editingContextOverlaysOnly = false;
            return new Queries.QueryGenerator(this, conn, editingContextOverlaysOnly);
        }

        private DimensionQueryReader CreateDimensionQueryReader(Connection conn, string hierarchy, JsonTextReader jtr)
        {
            return new DimensionQueryReader(this, conn, hierarchy, jtr);
        }

        private MultipleDimensionQueryReader CreateMultipleDimensionQueryReader(Connection conn, List<string> hierarchies, JsonTextReader jtr)
        {
            return new MultipleDimensionQueryReader(this, conn, hierarchies, jtr);
        }

        /// <summary>
        /// Both overloads read the effective date from the active variables of the report or of the
        /// connection.
        /// </summary>
        internal DateTime? GetEffectiveDate(Report rep)
        {
            return GetEffectiveDate(rep.ActiveVariables);
        }

        internal DateTime? GetEffectiveDate(Connection conn)
        {
            return GetEffectiveDate(conn.ActiveVariables);
        }

        /// <summary>
        /// If no effective date variable exists, the result is today. If one exists but can't be
        /// turned into a date, the result is null. A DateTime value equal to MinValue also gives
        /// null.
        /// </summary>
        private DateTime? GetEffectiveDate(IEnumerable<Variable> ActiveVariables)
        {
            var valueObject = ActiveVariables.FirstOrDefault(v => v.Name == EffectiveDateVariableName)?.Value;
            if (valueObject != null)
            {
                if (valueObject is IVariable<DateTime> dateVariable)
                {
                    var value = dateVariable.Value;
                    if (value != DateTime.MinValue)
                        return value;
                }
                else if (valueObject is IVariable<string> stringVariable)
                {
                    // The string is first parsed as a date in CurrentCulture; failing that, it is
                    // parsed as a number and treated as an OLE Automation date.
                    var value = stringVariable.Value;
                    if (DateTime.TryParse(value, CurrentCulture, DateTimeStyles.None, out var dt))
                        return dt;
                    if (double.TryParse(value, NumberStyles.Any, CurrentCulture, out var oaDate))
                        return DateTime.FromOADate(oaDate);
                }
                else if (valueObject is IVariable<int> intVariable)
                {
                    // Integer and double values are both read as OLE Automation dates.
                    return DateTime.FromOADate(intVariable.Value);
                }
                else if (valueObject is IVariable<double> doubleVariable)
                {
                    return DateTime.FromOADate(doubleVariable.Value);
                }
                return null;
            }
            return DateTime.Today;
        }
        #endregion

        #region I*Session

        /// <summary>
        /// The session clone is identified by connection id and session id joined with ":", and is
        /// stored under the caller's key.
        /// </summary>
        protected override void InitSession(Connection Conn, String key)
        {
            var newSession = SessionConnection.CreateClone(Conn.Id + ":" + Conn.SessionID, Conn);
            m_Sessions[key] = newSession;
        }

        /// <summary>
        /// The hierarchy name may be swapped for an updated one before parsing. The provider id is
        /// filled in only after base registration, and only if it is still empty.
        /// </summary>
        public override void RegisterCalcMember(Connection Conn, SessionMember Member)
        {
            var rep = BuildReport(Conn);
            var conv = new ReportToTupleQueryConvertor(this, rep);
            var updatedHierarchyUN = GetUpdatedHierarchyIfMissing(Conn, Member.HierarchyUniqueName, Member.HierarchyProviderId);
            if (updatedHierarchyUN != null)
            {
                Member.HierarchyUniqueName = updatedHierarchyUN;
            }

            try
            {
                // _currentQuery exposes the converter while the calculation is parsed; the finally
                // block clears it even when parsing or registration throws.
                _currentQuery = conv;
                this.ParseCalculation(Conn, Member, conv);
                base.RegisterCalcMember(Conn, Member);

                if (Member.HierarchyProviderId.IsNullOrEmpty())
                {
                    Member.HierarchyProviderId = GetHierarchyProviderId(Conn, Member.HierarchyUniqueName);
                }
            }
            finally
            {
                _currentQuery = null;
            }
        }

        public override void RegisterCalcSet(Connection Conn, SessionSet Set)
        {
            // Sets and members are parsed against a converter built from a report for this
            // connection, while scripts are parsed without one.
            var rep = BuildReport(Conn);
            var conv = new ReportToTupleQueryConvertor(this, rep);
            this.ParseCalculation(Conn, Set, conv);
            base.RegisterCalcSet(Conn, Set);
        }

        public override void RegisterCalcScript(Connection Conn, SessionScript Script)
        {
            this.ParseCalculation(Conn, Script);
            base.RegisterCalcScript(Conn, Script);
        }

        /// <summary>
        /// Returning false means no exception is ever handled as an ADOMD exception by the base
        /// class.
        /// </summary>
        protected override bool IsAdomdException(Exception ex)
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Reports that need features the API can't take directly are first converted to a tuple
        /// query, and the model query XML is then built from the result.
        /// </summary>
        public override string GetCommandText(Report Report)
        {
            var newReport = Report;

            if (UseMultidimensionalQueryGenerator(Report))
            {
                var queryConvertor = new ReportToTupleQueryConvertor(this, Report);
                try
                {
                    // _currentQuery is visible only during Convert and is reset in finally.
                    _currentQuery = queryConvertor;
                    newReport = queryConvertor.Convert();
                }
                finally
                {
                    _currentQuery = null;
                }
            }
            var model = CreateQueryGenerator(newReport).CreateModelQuery(useSessionCalculations: true);
            string xml = ToXml(model, true);
            return xml;
        }

        /// <summary>
        /// Decides whether a report must go through ReportToTupleQueryConvertor. A report that is
        /// already a TupleQuery&lt;int&gt; is never converted again; the other checks return true
        /// on the first feature that needs conversion.
        /// </summary>
        private bool UseMultidimensionalQueryGenerator(Report rep)
        {
            if (rep is TupleQuery<int>)
            {
                return false;
            }

            if (rep.ConvertToNullOperator.Value != ComparisonOperators.None)
            {
                return true;
            }

            if (rep.IncludeSessionCalculations && GetSessionCalculations(rep.Connection).Any())
            {
                return true;
            }

            if (rep.ServerCalculatedMembers.Count > 0 || rep.MdxColonDefinitions?.Value?.Length > 0)
            {
                return true;
            }

            // Only the query axes are examined. Axes using dimension selections contribute their
            // dimensions' member sets, while other axes contribute their own member sets.
            var axes = Axis.QueryAxes.Select((ax) => rep.Axes[ax]);
            var dimensionAxes = axes.Where((axis) => axis.UsingDimensionSelections);
            var dimensions = dimensionAxes.SelectMany((axis) => axis.Dimensions, (axis, dim) => dim);
            var dimensionSets = dimensions.SelectMany((dim) => dim.MemberSets, (dim, set) => set);
            var axisSets = axes.Where((axis) => !axis.UsingDimensionSelections).SelectMany((axis) => axis.MemberSets, (axis, set) => set);
            // The set-function check below covers axes, dimensions and all sets. The
            // member-selection check also adds the column axis dimensions' sets; repeats there are
            // harmless because Any only needs one match.
            var allSets = dimensionSets.Concat(axisSets);

            // Check for unsupported function sets
            if (axes.Select((ax) => ax.SetFunctions)
                .Union(dimensions.Select((dim) => dim.SetFunctions))
                .Union(allSets.Select((set) => set.SetFunctions))
                .Any((set) => !SupportedByLordanorApi(set)))
            {
                return true;
            }

            // Check for unsupported member selections
            if (rep.Axes[Axes.Columns].Dimensions.SelectMany((dim) => dim.MemberSets).Concat(allSets).SelectMany((set) => set.MemberSelections).Any((sel) => !SupportedByLordanorApi(sel)))
            {
                return true;
            }

            // Only a report with none of these features is sent without conversion.
            return false;
        }
    }
}
