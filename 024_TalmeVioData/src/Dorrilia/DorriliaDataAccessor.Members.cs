/*
 * Serves member, catalog and other metadata rows for Dorrilia hierarchies, and registers
 * calculations, builds, runs and cancels queries over HTTP/JSON. Member lookups resolve a
 * hierarchy unique name, fetch its cached HierarchyMembers, and turn Member objects into schema
 * property dictionaries through CreateMember. Calculation registration, command-text generation,
 * filter enumeration and view execution share _queryStateManager.CurrentQuery: each sets it to a
 * ReportToTupleQueryConvertor and clears it in a finally block. Cancel reads the query, path and
 * response stored in that state manager to delete the running server query. Retry logic inspects
 * 401 JSON payloads, stale-data errors and invalid reports to decide whether a failed command is
 * run again.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using Connection = TalmeVio.Data.Connection;
using MetadataException = TalmeVio.Data.Access.MetadataException;

namespace TalmeVio.Data.Dorrilia
{
    public partial class DorriliaDataAccessor : HttpJsonDataAccessorBase, IMdqDataAccessor<Member, string>, ICubeDefinitionChangeDataAccessor
    {
        /// <summary>
        /// Any exception is logged and turned into a null result, so callers cannot tell a failure
        /// from a row that was not found.
        /// </summary>
        protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            try
            {
                if (Schema == Schemas.Members)
                {
                    // For the Members schema the member unique name is read from restriction index
                    // 8.
                    var memberUniqueName = (string)Restrictions[8];
                    if (!Mdx.MdxParser.TryParseUniqueNameParts(memberUniqueName, out var nameParts, true))
                        return null;
                    // Only a three-part name such as hierarchy dimension, hierarchy and member key
                    // can be looked up directly. Other shapes go on to the session (calculated)
                    // member check.
                    if (nameParts.Length == 3)
                    {
                        var hierUn = FixUniqueNameParts(nameParts[0], nameParts[1]);
                        var hierData = GetHierarchyMembers(Conn, hierUn);
                        // The key index is tried first, then the HierarchyMembers collection's own
                        // lookup.
                        if (hierData.memberLookupByKey.TryGetValue(nameParts[2], out var member) ||
                            hierData.TryGetValue(nameParts[2], out member))
                            return CreateMember(Conn, hierUn, member);
                    }
                    if (this.TryCreateSessionMemberMetadata(Conn, memberUniqueName, out var props))
                        return props;
                    // A Members request that matches nothing returns null here and never reaches
                    // the generic rowset fallback below.
                    return null;
                }
                else if (Schema == Schemas.Catalogs)
                {
                    // return workspace-specific catalog if possible
                    if (Conn.Properties.TryGetValue("ANA_WORKSPACE_ID", out var wsId))
                    {
                        var workspaces = GetWorkspaces(Conn);
                        var workspace = workspaces.items.FirstOrDefault(ws => ws.id == wsId);
                        if (workspace != null)
                        {
                            // Only a catalog whose CATALOG_NAME equals restriction 0 is returned.
                            // Otherwise control falls through to the rowset lookup.
                            var catalog = GetCatalogs(Conn, workspaces, workspace).FirstOrDefault(c => c["CATALOG_NAME"] == Restrictions[0] as string);
                            if (catalog != null)
                                return catalog;
                        }
                    }
                }
                // Reached by every schema other than Members, including Catalogs when no
                // workspace-specific match was found.
                if (this.TryRetrieveOlapRowFromRowset(Conn, Schema, Restrictions, out var res))
                    return res;
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Error in RetrieveOlapRowImpl");
            }
            return null;
        }
        /// <summary>
        /// Dorrilia unique names look like Hierarchy id.&amp;member id
        /// </summary>
        internal static string GetKeyFromUniqueName(string un)
        {
            if (!Mdx.MdxParser.TryParseUniqueNameParts(un, out var nameParts, true))
                throw new InvalidOperationException("Invalid unique name " + un);
            // Part index 2 is the member key, the same part RetrieveOlapRowImpl looks up by key.
            return nameParts[2];
        }
        public override string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
        {
            HierarchyMembers hierMems = GetHierarchyMembers(Conn, Hierarchy);
            Member member;
            // For a unique name, the key is taken from the name and rebuilt against the Hierarchy
            // argument, whatever hierarchy the name carried.
            if (IsMemberUniqueName(CaptionOrKey))
            {
                string key = GetKeyFromUniqueName(CaptionOrKey);
                hierMems.memberLookupByKey.TryGetValue(key, out member);
            }
            else
            {
                // A plain string is matched against caption first, then name, then key, so a
                // caption that equals another member's key wins.
                if (hierMems.memberLookupByCaption.TryGetValue(CaptionOrKey, out member) ||
                    hierMems.memberLookupByName.TryGetValue(CaptionOrKey, out member) ||
                    hierMems.memberLookupByKey.TryGetValue(CaptionOrKey, out member))
                    return GetMemberUniqueName(Hierarchy, member);
            }
            // Only reached when the unique-name branch found no key. The base class then gets its
            // own chance to resolve the value.
            if (member == null)
                return base.GetMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey);

            return GetMemberUniqueName(Hierarchy, member);
        }

        protected override bool TryConvertException(Exception originalEx, out Exception newException)
        {
            newException = null;
            return false;
        }
        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
        {
            return GetMemberChildrenImpl(Conn, UniqueName, 0, int.MaxValue);
        }
        /// <summary>
        /// Resolves the parent's hierarchy and key from its member properties, then pages through
        /// the cached child list.
        /// </summary>
        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
        {
            // find the member prop columns which correspond to the settings we want
            var propColValues = GetMemberProps(Conn, UniqueName);
            var hierUn = propColValues["HIERARCHY_UNIQUE_NAME"];
            var hierMems = GetHierarchyMembers(Conn, hierUn);
            if (!hierMems.memberLookupByKey.TryGetValue(propColValues["MEMBER_KEY"], out var member))
            {
                // A key that is missing from the hierarchy is accepted only when it names a
                // session calculated member.
                if (this.TryCreateSessionMemberMetadata(Conn, UniqueName, out var calcProps))
                    // Calculated members have no children.
                    return new List<Dictionary<string, string>>();
                throw new MetadataException("Invalid unique name " + UniqueName + ".");
            }
            if (member.children == null)
                // no children
                return new List<Dictionary<string, string>>();
            // Children sit one level below the parent: a parent with LEVEL_NUMBER "1" gives level
            // 2 properties for every child.
            int childLevelNum = int.Parse(propColValues["LEVEL_NUMBER"], CultureInfo.InvariantCulture) + 1;
            var childLevelProps = GetLevelProps(Conn, hierUn, childLevelNum);
            var lvlUn = childLevelProps["LEVEL_UNIQUE_NAME"];
            var childHierUn = childLevelProps["HIERARCHY_UNIQUE_NAME"];
            var dimUn = childLevelProps["DIMENSION_UNIQUE_NAME"];
            var memList = new List<Dictionary<string, string>>();
            // Paging is applied to the cached children only. Calculated children are added after
            // the page is built.
            foreach(var m in member.children.Skip((int)start).Take((int)count))
            {
                var props = CreateMember(Conn, lvlUn, childHierUn, dimUn, m);
                memList.Add(props);
            }
            this.AddCalculationsToChildren(Conn, UniqueName, memList);
            // Metadata fixes run after calculations are added, so they also cover calculated
            // members.
            FixMetadata(Conn, Schemas.Members, memList);
            return memList;
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
        {
            return GetLevelMembersImpl(Conn, UniqueName, 0, int.MaxValue);
        }
        /// <summary>
        /// Turns a level unique name into its hierarchy and numeric level, then delegates to the
        /// hierarchy/level-number overload.
        /// </summary>
        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
        {
            Dictionary<string, string> lvlProps = GetLevelProps(Conn, UniqueName);
            var hierUn = lvlProps["HIERARCHY_UNIQUE_NAME"];
            int lvlNum = int.Parse(lvlProps["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
            return GetLevelMembersImpl(Conn, hierUn, lvlNum, start, count);
        }
        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
        {
            return GetLevelMembersImpl(Conn, Hierarchy, LevelNumber, 0, int.MaxValue);
        }
        /// <summary>
        /// All level-member overloads end here: members come from the hierarchy navigator and are
        /// paged before calculations are appended.
        /// </summary>
        private List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber, long start, long count)
        {
            var nav = GetHierarchyMemberNavigator(Conn, Hierarchy);
            var members = nav.GetMembersAtLevel(LevelNumber);
            var memberLevelProps = GetLevelProps(Conn, Hierarchy, LevelNumber);
            var lvlUn = memberLevelProps["LEVEL_UNIQUE_NAME"];
            var hierUn = memberLevelProps["HIERARCHY_UNIQUE_NAME"];
            var dimUn = memberLevelProps["DIMENSION_UNIQUE_NAME"];
            var membLevMems = new List<Dictionary<string, string>>();
            foreach (var member in members.Skip((int)start).Take((int)count))
            {
                var props = CreateMember(Conn, lvlUn, hierUn, dimUn, member);
                membLevMems.Add(props);
            }
            this.AddCalculationsToLevel(Conn, Hierarchy, LevelNumber, membLevMems);
            FixMetadata(Conn, Schemas.Members, membLevMems);
            return membLevMems;
        }
        /// <summary>
        /// Looks up the level and dimension names for the member's own level number, then builds
        /// the full property dictionary.
        /// </summary>
        internal Dictionary<string, string> CreateMember(Connection conn, string hierUn, Member m)
        {
            MultidimensionalQuery.IMember<string> mem = m;
            var lvlProps = GetLevelProps(conn, hierUn, mem.LevelNumber);
            var lvlUn = lvlProps["LEVEL_UNIQUE_NAME"];
            var dimUn = lvlProps["DIMENSION_UNIQUE_NAME"];
            return CreateMember(conn, lvlUn, hierUn, dimUn, m);
        }
        internal Dictionary<string, string> CreateMember(Connection conn, string lvlUn, string hierUn, string dimUn, Member m)
        {
            MultidimensionalQuery.IMember<string> mem = m;
            // A member with no parent is marked as the All member only when the hierarchy reports
            // an ALL_MEMBER property. Otherwise a root counts as regular.
            int memType = m.parentMember == null && GetHierProp(conn, hierUn, "ALL_MEMBER") != null ? (int)TalmeVio.View.MemberType.MDMEMBER_TYPE_ALL : (int)TalmeVio.View.MemberType.MDMEMBER_TYPE_REGULAR;
            var props = CreateMetadataDictionary();
            props["MEMBER_UNIQUE_NAME"] = GetMemberUniqueName(hierUn, m);
            props["MEMBER_NAME"] = m.name;
            props["MEMBER_CAPTION"] = mem.Caption;
            props["LEVEL_UNIQUE_NAME"] = lvlUn;
            props["LEVEL_NUMBER"] = mem.LevelNumber.ToString(CultureInfo.InvariantCulture);
            props["MEMBER_TYPE"] = memType.ToString(CultureInfo.InvariantCulture);
            props["DIMENSION_UNIQUE_NAME"] = dimUn;
            props["HIERARCHY_UNIQUE_NAME"] = hierUn;
            // A null children list is reported as "0", the same as an empty one.
            props["CHILDREN_CARDINALITY"] = m.children?.Count.ToString(CultureInfo.InvariantCulture) ?? "0";
            props["PARENT_UNIQUE_NAME"] = m.parentMember == null ? null : GetMemberUniqueName(hierUn, m.parentMember);
            props["MEMBER_KEY"] = m.id;
            props["MEMBER_ORDINAL"] = null;
            // XL3_HAS_CHILDREN is false both when children is null and when it is empty, because
            // the null comparison yields false.
            props["XL3_HAS_CHILDREN"] = BoolToSchemaString(m.children?.Count > 0);
            if (m.MemberProperties != null)
            {
                // Provider member properties are written last, so a property whose key matches a
                // standard column replaces that column's value.
                foreach (var mp in m.MemberProperties)
                    props[mp.Key] = Access.PropertyCollection.PropValToString(mp.Value, CurrentCulture);
            }
            return props;
        }
        internal static string GetMemberUniqueName(string hierUn, Member m)
        {
            return GetMemberUniqueName(hierUn, m.id);
        }
        /// <summary>
        /// Builds the hierarchy unique name followed by ".&amp;" and the id as passed through
        /// FixUniqueNamePart. GetKeyFromUniqueName reads that id back as part index 2.
        /// </summary>
        internal static string GetMemberUniqueName(string hierUn, string id)
        {
            // member unique name is the hierarchy unique name + the member id
            return hierUn + ".&" + FixUniqueNamePart(id);
        }
        public override string FixMemberNameForQuery(Connection Conn, string Member, string Dimension)
        {
            // Normalises the name, then returns the MEMBER_UNIQUE_NAME stored for it, so the query
            // gets the canonical form held in metadata.
            var mdxMemberUniqueName = FixMemberName(Member, Dimension);
            return GetMemberProp(Conn, mdxMemberUniqueName, "MEMBER_UNIQUE_NAME");
        }
        protected override void InitSession(Connection Conn, string key)
        {
            // Keep a reference to the original connection so that it keeps the session and security profile caches alive
            // so that even if the original connection is disposed the new session connections work
            var sessConn = SessionConnection.CreateClone(Conn.Id.ToString() + ":" + Conn.SessionID, Conn);
            m_Sessions[key] = sessConn;
        }
        public override void RegisterCalcMember(Connection Conn, SessionMember Member)
        {
            // Builds a report from the connection with every hierarchy moved to the unused area
            // and uses it as the convertor context for parsing.
            var report = BuildReport(Conn);
            MoveAllHiersToUnused(report);
            var convertor = new ReportToTupleQueryConvertor(this, report);
            // The member's hierarchy name is replaced only when a non-null updated name is
            // returned.
            var hierarchyUniqueName = GetUpdatedHierarchyIfMissing(Conn, Member.HierarchyUniqueName, Member.HierarchyProviderId);
            if (hierarchyUniqueName != null)
                Member.HierarchyUniqueName = hierarchyUniqueName;
            try
            {
                // The convertor stays the current query through parsing and base registration. The
                // finally block clears it even if parsing throws.
                _queryStateManager.CurrentQuery = convertor;
                this.ParseCalculation(Conn, Member, convertor);
                base.RegisterCalcMember(Conn, Member);
                // if the HierarchyProviderId is missing, find the value
                if (Member.HierarchyProviderId.IsNullOrEmpty())
                    Member.HierarchyProviderId = GetHierarchyProviderId(Conn, Member.HierarchyUniqueName);
            }
            finally
            {
                _queryStateManager.CurrentQuery = null;
            }
        }
        /// <summary>
        /// Parses against the same kind of report-based convertor as RegisterCalcMember, then
        /// registers the set with the base class.
        /// </summary>
        public override void RegisterCalcSet(Connection Conn, SessionSet Set)
        {
            var report = BuildReport(Conn);
            MoveAllHiersToUnused(report);
            var convertor = new ReportToTupleQueryConvertor(this, report);
            this.ParseCalculation(Conn, Set, convertor);
            base.RegisterCalcSet(Conn, Set);
        }
        public override void RegisterCalcScript(Connection Conn, SessionScript Script)
        {
            this.ParseCalculation(Conn, Script);
            base.RegisterCalcScript(Conn, Script);
        }
        protected override bool IsAdomdException(Exception ex)
        {
            return false;
        }
        /// <summary>
        /// closeConnections starts as true. The early 401 returns keep that value, while the
        /// stale-refresh path sets it to false.
        /// </summary>
        protected override bool ShouldRetryCommandImpl(Connection conn, Exception ex, out bool closeConnections)
        {
            closeConnections = true;
            var httpEx = ex.FindException<HttpRequestExceptionWithDetails>(hex => hex.StatusCode == System.Net.HttpStatusCode.Unauthorized);
            if (httpEx != null)
            {
                // json error payload
                try
                {
                    // A 401 body that is not JSON, or does not fit AuthResponse, is ignored by the
                    // catch below, and the later checks still run.
                    var errorResponse = JsonConvert.DeserializeObject<AuthResponse>(httpEx.Content);
                    if (errorResponse != null)
                    {
                        if (errorResponse.status == "FAILURE_INVALID_TOKEN")
                        {
                            // An invalid token reported by the validate or logout endpoint stops
                            // the retry. An invalid token from any other endpoint goes on to the
                            // checks below.
                            if (errorResponse.meta != null && (errorResponse.meta.validationUrl?.EndsWith("token/validate") == true || errorResponse.meta.validationUrl?.EndsWith("token/logout") == true))
                            {
                                // if the call was to validate or logout & the server says the token is invalid - don't retry
                                return false;
                            }
                        }
                        // Bad credentials stop the retry only for OAuth connections.
                        if (errorResponse.status == "FAILURE_BAD_CREDENTIAL" && conn.AuthenticationType == AuthenticationTypes.OAuth)
                        {
                            return false;
                        }
                    }
                }
                catch
                {
                    // not json
                }
            }
            bool refreshnessProblem = false;
            // Handle refreshable connections
            if (ex.FindException<OlapException>(ox => ox.ErrorCode == 103) != null)
            {
                if (RefreshStales(conn))
                {
                    closeConnections = false;   // Stay connected
                    refreshnessProblem = true;
                }
            }
            // Check for object invalid exceptions
            var objectInvalidEx = ex.FindException<ObjectInvalidException>();
            if (objectInvalidEx != null)
            {
                // An invalid Report is rebuilt in place and the command retried. Invalid objects
                // of other types fall through to the base class.
                if (objectInvalidEx.InvalidObject is Report axisOut)
                {
                    RebuildReport(axisOut);
                    refreshnessProblem = true;
                }
            }

            if (refreshnessProblem)
                return true;
            // The base class decides every remaining case and sets closeConnections itself.
            return base.ShouldRetryCommandImpl(conn, ex, out closeConnections);
        }
        /// <summary>
        /// Runs a stale refresh only when a token for "/refresh" is available. Any error is logged
        /// rather than thrown.
        /// </summary>
        private void TryRefreshStales(Connection Conn)
        {
            try
            {
                if (TryGetToken(Conn, "/refresh", out var t))
                    RefreshStales(Conn);
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Error in TryRefreshStales");
            }
        }
        private bool RefreshStales(Connection conn)
        {
            // The refresh request runs inside the NoRetry scope, which is disposed when the method
            // returns or throws.
            using (NoRetry(conn))
            {
                var refreshUrl = GetModuleUrl(conn, false) + @"/refresh";
                var config = ToPrivateApi(MakeConfig(conn, HttpMethod.Post, null, true, true, false, true));
                // Returns true only when the server lists at least one stale item and every item
                // is handled. An empty or missing list returns false.
                var response = JsonRequest<RefreshResponse>(conn, refreshUrl, config);
                if (response != null)
                {
                    if (response.stales?.Length > 0)
                        return RefreshStales(conn, response.stales);
                }
                return false;
            }
        }
        /// <summary>
        /// Items are handled in order. An unknown resource type returns false at once, after
        /// earlier items were already processed. For example, DIMENSION then MODULE returns true,
        /// while DIMENSION then an unknown type clears the dimension cache and returns false.
        /// </summary>
        private bool RefreshStales(Connection conn, StaleItem[] stales)
        {
            var moduleUrl = GetModuleUrl(conn, false);
            var config = ToPrivateApi(MakeConfig(conn, null, null, true, true, false, true));
            foreach (var stale in stales)
            {
                switch(stale.resourceType)
                {
                    case "MODULE":
                        // A MODULE item is handled by requesting the module URL again with a
                        // config that sets no explicit method.
                        JsonRequest<object>(conn, moduleUrl, config);
                        break;
                    case "DIMENSION":
                        // The cached members for the stale dimension are dropped first. A
                        // one-member request against that dimension follows.
                        ClearHierarchyMembersCache(conn, stale.id);
                        var dimensionMembersUrl = moduleUrl + $"/dimensions/{stale.id}/members?limit=1";
                        JsonRequest<MembersResponse>(conn, dimensionMembersUrl, config);
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }
        private QueryGenerator CreateQueryGenerator()
        {
            return new QueryGenerator(this);
        }
        /// <summary>
        /// Produces the JSON request text for a report without running it. The convertor is made
        /// current only while the text is built.
        /// </summary>
        public override string GetCommandText(Report Report)
        {
            var convertor = new ReportToTupleQueryConvertor(this, Report);
            try
            {
                _queryStateManager.CurrentQuery = convertor;
                if (Report.View != null)
                {
                    // For a view report the text is a default ViewDataRequest, not one derived
                    // from the report.
                    return JsonConvert.SerializeObject(new ViewDataRequest(), Newtonsoft.Json.Formatting.Indented);
                }
                else
                {
                    var queryTuple = convertor.Convert(Array.Empty<Axes>());
                    var queryGenerator = CreateQueryGenerator();
                    return JsonConvert.SerializeObject(queryGenerator.MakeQueryRequest(queryTuple, false), Newtonsoft.Json.Formatting.Indented);
                }
            }
            finally
            {
                _queryStateManager.CurrentQuery = null;
            }
        }
        public override void Cancel()
        {
            // The three state values are copied before ClearState, because the background
            // cancellation below still needs them.
            var currQry = _queryStateManager.CurrentQuery;
            var currPath = _queryStateManager.CurrentQueryPath;
            var currResp = _queryStateManager.CurrentQueryResponse;

            // A server-side cancel is sent only when query, path and response are all known. It
            // runs on a background task, and its errors are only logged.
            if (currQry != null && currPath != null && currResp != null)
            {
                // cancel any running Dorrilia query
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        CancelQuery(currQry.Connection, currPath, currResp);
                    }
                    catch(Exception ex)
                    {
                        _logger.Error(ex, "Error cancelling query");
                    }
                });
            }

            // The local query is cancelled and the state is cleared whether or not a server
            // request was sent.
            currQry?.Cancel();
            _queryStateManager.ClearState();
            _queryStateManager.CancelCurrentOperation = true;
            base.Cancel();
        }
        // Used by "Set Data" to zero out cells previously returned from a query
        // We want to enumerate the filters so we can target zeroing out data just for the selection
        public override List<(string hierarchy, List<string> members)> GetFilterHierarchiesAndMembers(Report Rep)
        {
            var convertor = new ReportToTupleQueryConvertor(this, Rep);
            try
            {
                _queryStateManager.CurrentQuery = convertor;
                // Only the rows axis is converted. Each hierarchy on it becomes one entry of
                // hierarchy name and member unique names.
                var query = convertor.Convert(new[] { Axes.Rows });
                var ret = new List<(string hierarchy, List<string> members)>();
                for (int i = 0; i < query.Axes[Axes.Rows].Dimensions.Count; ++i)
                {
                    var hier = query.Axes[Axes.Rows].Dimensions[i];
                    var hierMems = GetHierarchyMembers(Rep.Connection, hier.UniqueName);
                    var hierMemIds = GetDorriliaMembers(hier);
                    // Every selected key must exist in the hierarchy's key index. The dictionary
                    // indexer throws for a key that is missing.
                    var memIds = hierMemIds.Select(key => GetMemberUniqueName(hier.UniqueName, hierMems.memberLookupByKey[key])).ToList();
                    // A hierarchy with no selected keys falls back to its DEFAULT_MEMBER.
                    if (memIds.Count == 0)
                        memIds.Add(GetHierProp(Rep.Connection, hier.UniqueName, "DEFAULT_MEMBER"));
                    ret.Add((hier.UniqueName, memIds));
                }
                return ret;
            }
            finally
            {
                _queryStateManager.CurrentQuery = null;
            }
        }
        public override void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
        {
            // Tuple queries run directly. Other reports run through ExecuteCommandWithRetry, so
            // ShouldRetryCommandImpl can decide about retries.
            if (Report as MultidimensionalQuery.TupleQuery<string> is MultidimensionalQuery.TupleQuery<string> tq)
            {
                ExecuteTupleQueryQueryReader(tq, Handler);
                return;
            }
            ExecuteCommandWithRetry(Report.Connection, (c) => {
                ExecuteReportQueryReader(Report, Handler);
            });
        }
        // The ANA_ID is the the id of the dimension, used for queries
        internal string[] GetDorriliaDimensions(Connection conn, Axis axis)
        {
            // The values hierarchy is left out, so the result has one ANA_ID per remaining
            // dimension on the axis.
            var valuesHierUn = FixUniqueNameParts(ValuesDimensionName, ValuesHierarchyName);
            return axis.Dimensions.Where(d => d.UniqueName != valuesHierUn)
                                  .Select(d => GetHierProp(conn, d.UniqueName, "ANA_ID"))
                                  .ToArray();
        }
        // The memberkey are the members within each dimension, used for queries
        internal string[][] GetDorriliaMembers(Axis axis)
        {
            // Applies the same filter and order as GetDorriliaDimensions, so entry i here belongs
            // to dimension i there.
            var valuesHierUn = FixUniqueNameParts(ValuesDimensionName, ValuesHierarchyName);
            return axis.Dimensions.Where(d => d.UniqueName != valuesHierUn)
                                  .Select(d => GetDorriliaMembers(d))
                                  .ToArray();
        }
        // The memberkey are the members within each dimension, used for queries
        internal string[] GetDorriliaMembers(ReportDefinition.Dimension hier)
        {
            // Only the first member selection is read, and only when it is a member-set selection.
            // Any other case gives an empty key array.
            var sel= hier.MemberSelections.FirstOrDefault();

            var set = sel?.Item as MultidimensionalQuery.MemberSetSelectionItem<string>;
            return set?.Keys.ToArray() ?? Array.Empty<string>();
        }

        internal bool HasValuesDimension(Axis axis)
        {
            var valuesHierUn = FixUniqueNameParts(ValuesDimensionName, ValuesHierarchyName);
            return axis.Dimensions.Any(d => d.UniqueName == valuesHierUn);
        }

        public override string GetMemberProp(Connection Conn, string UniqueName, string Prop)
        {
            // Handle Dorrilia's different way of reporting a null member
            if (UniqueName == null)
            {
                switch(Prop)
                {
                    case "MEMBER_CAPTION":
                        return "No Access";
                    case "CHILDREN_CARDINALITY":
                        return "0";
                    case "XL3_HAS_CHILDREN":
                        return BoolToSchemaString(false);
                }
            }
            return base.GetMemberProp(Conn, UniqueName, Prop);
        }
        protected override bool HasChildren(Connection Conn, string UniqueName, Dictionary<string, string> Props)
        {
            var hierUn = Props["HIERARCHY_UNIQUE_NAME"];
            var memberKey = Props["MEMBER_KEY"];
            // An unknown key reports no children. A null children list also gives false, because
            // the null comparison does not hold.
            if (!GetHierarchyMembers(Conn, hierUn).memberLookupByKey.TryGetValue(memberKey, out var member))
                return false;
            return member.children?.Count > 0;
        }
        private void CancelQuery(Connection conn, string queryPath, QueryResponse queryToCancel)
        {
            // The cancel is a DELETE to the module URL followed by the query path and the server
            // query id.
            var config = ToPrivateApi(MakeConfig(conn, null, null, true, true, false, false));
            config.method = HttpMethod.Delete;
            var url = GetModuleUrl(conn, false) + $"/{queryPath}/{queryToCancel.queryID}";
            _ = JsonRequest<object>(conn, url, config);
        }
        private void ExecuteViewQueryReader(ReportToTupleQueryConvertor convertor, QueryReaderHandler Handler)
        {
            var report = convertor.Report;
            var conn = report.Connection;
            var query = convertor.Convert(new[] { Axes.Rows });
            // Views must not contain calculations
            if (convertor.AllFilters.SelectMany(x => x).Any(m => convertor.IsCalculation(m)))
                throw new InvalidOperationException("Calculations are not valid on Views");
            // Dimensions with no selection are dropped. Each remaining one must have exactly one
            // selected key, or the view query throws.
            var filterKeys = GetDorriliaMembers(query.Axes[Axes.Rows])
                                .Where(t => t.Length != 0)
                                .Select(t =>
                                {
                                    if (t.Length != 1)
                                        throw new InvalidOperationException("Only single selections are valid on Views");
                                    return t[0];
                                })
                                .ToArray();
            var viewDefinition = GetViewDefinitionPrivate(conn, report.View.Value, filterKeys);
            var viewReport = BuildReportPrivate(conn, viewDefinition);
            SetupReportFromView(report, viewReport);
            var queryGenerator = CreateQueryGenerator();
            var viewRequest = queryGenerator.MakeViewRequest(viewDefinition);
            var queryRequest = queryGenerator.MakeQueryRequest(viewDefinition);
            // Two URLs are built: one carrying the filter keys for the data request and one
            // without filters for the definition request.
            var viewUrl = GetViewDefinitionUrl(conn, query.View.Value, filterKeys);
            var viewDefinitionUrl = GetViewDefinitionUrl(conn, query.View.Value, null);
            ExecuteQueryReader(report, viewUrl, viewRequest, viewDefinitionUrl, queryRequest, Handler);
        }
    }
}
