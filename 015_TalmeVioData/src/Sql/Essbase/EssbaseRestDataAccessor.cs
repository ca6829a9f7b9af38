/*
 * Serves OLAP metadata and MDX queries from a REST service by turning each schema request or query
 * into JSON calls under rest/v1/ on the connection's server. In those paths the connection's
 * Database names the application and its Cube names the database. CreateRequest adds Basic
 * credentials and a session cookie kept per host and user, and OnAfterSendSuccessful merges
 * Set-Cookie values back into that store. RetrieveDimensions joins the dimension list with the
 * outline and keeps both as JSON in each row, which hierarchy and member lookups later
 * deserialize. Query results go to a grid reader or a query reader, depending on a flag that
 * GetCommandProperties sets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using Formatting = Newtonsoft.Json.Formatting;
using Serilog;
using TalmeVio.Data.Readers;
using MetadataException = TalmeVio.Data.Access.MetadataException;

namespace TalmeVio.Data.Sql.Essbase
{
    /// <summary>
    /// Keeps no per-connection objects, so closing connections has nothing to release.
    /// </summary>
    public class EssbaseRestDataAccessor : HttpJsonDataAccessorBase
    {
        /// <summary>
        /// Created once in the constructor and handed to the base class through the HttpClient
        /// override.
        /// </summary>
        private IHttpClient _httpClient;
        /// <summary>
        /// Command property that GetCommandProperties adds for two-axis reports and that
        /// ExecuteQueryReader checks to choose the grid endpoint.
        /// </summary>
        private const string CmdPropCanRunGrid = "CMD_CAN_RUN_GRID";

        protected override IHttpClient HttpClient
        {
            get { return _httpClient; }
        }

        /// <summary>
        /// Builds the client with redirect following and background connection management switched
        /// on, wrapped so it fits the IHttpClient interface.
        /// </summary>
        private void CreateHttpClient()
        {
            _httpClient = new HttpClientWrapper(Net.GetHttpClient(redirect: true, backgroundConnectionManagement: true));
        }

        /// <summary>
        /// Holds cookie strings under CookieKey (host plus user). The ignore-case comparer makes
        /// host and user id case-insensitive. The overloads taking a Connection lock it, which
        /// matters because RetrieveLevels sends requests from parallel tasks.
        /// </summary>
        private Dictionary<string, string> _cookies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Passes the culture to the base and builds the HTTP client, so the accessor can send
        /// requests as soon as it exists.
        /// </summary>
        public EssbaseRestDataAccessor(CultureInfo currentCulture) : base(currentCulture, null, null, null)
        {
            CreateHttpClient();
        }

        public override object ExecuteNonQuery(Connection Conn, string Mdx)
        {
            throw new NotImplementedException();
        }

        public override Stream ExecuteQueryReader(Connection Conn, string Mdx)
        {
            throw new NotImplementedException();
        }

        public override Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx)
        {
            throw new NotImplementedException();
        }

        public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
        {
            throw new NotImplementedException();
        }

        public override string GetServerVersionString(Connection Conn)
        {
            // Reads the version string from the about endpoint and splits it on dots.
            string[] components = JsonRequest<About>(Conn, "about").version.Split('.');
            // only return first 4 integer version
            components = components.Take(4).ToArray();
            return components.Join(".");
        }

        protected override void CloseConnection(Connection Conn, bool keepSessions)
        {
            // None to do as we do not have ConnectionObject
        }

        protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
        {
            // None to do as we do not have ConnectionObject
        }

        protected override object CreateConnectionObject(Connection Conn, DataAccessorBase.SessionHandling sessionHandling)
        {
            throw new NotImplementedException();
        }

        protected override void DoExecuteWritebackAsync(object args)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Marks reports with exactly two select axes as runnable through the grid endpoint; other
        /// reports keep only the base properties.
        /// </summary>
        protected override MdxCommandPropertyCollection GetCommandProperties(Report rep)
        {
            var cmdProps = base.GetCommandProperties(rep);

            var selectAxisCount = GetSelectAxisCount(rep);

            if (selectAxisCount == 2)
            {
                // The base may return null, so a collection is created only when the flag actually
                // has to be added.
                cmdProps = cmdProps ?? new MdxCommandPropertyCollection();
                cmdProps.Add(new MdxCommandProperty(CmdPropCanRunGrid, true));
            }

            return cmdProps;
        }

        protected override void ExecuteDataReader(Connection Conn, string Mdx, Action<IDataReader> action)
        {
            throw new NotImplementedException();
        }

        protected override void ExecuteQueryReader(Connection Conn, string Mdx, Access.QueryReaderHandler Handler,
            Data.AnalysisServices.MdxCommandPropertyCollection commandProperties = null)
        {
            // CheckConfig(null) returns the shared RequestConfiguration.Default, so it is cloned
            // before its method, body and accept type are set here.
            var config = CheckConfig(null).Clone();
            config.method = HttpMethod.Post;
            config.data = new Query { query = Mdx };
            ConfigureCommandRequest(config, Conn);

            // With no properties the null-conditional call yields null, and null == true is false,
            // so such queries take the mdx branch. The grid branch also needs the flag to be a
            // bool that is true.
            if (commandProperties?.TryGetValue(CmdPropCanRunGrid, out var gridCmdProp) == true
                && gridCmdProp.Value is bool canRunGrid
                && canRunGrid)
            {
                // Database and Cube names go into the path without escaping.
                var path = "applications/" + Conn.Database.Value + "/databases/" + Conn.Cube.Value + "/grid/mdx";
                var result = JsonRequest<MdxGridResponse>(Conn, path, config);
                var gridReader = new MdxGridReader(this, Conn, Handler);
                gridReader.ReadAll(result);
            }
            else
            {
                // The plain mdx endpoint is asked for an HTML response, and its result is read
                // through JsonRequest as an MdxQueryResponse.
                config.accept = "text/html";

                var path = "applications/" + Conn.Database.Value + "/databases/" + Conn.Cube.Value + "/mdx";
                var result = JsonRequest<MdxQueryResponse>(Conn, path, config);
                var queryReader = new MdxQueryReader(this, Conn, Handler);
                queryReader.ReadAll(result);
            }
        }

        protected override void ExecuteQueryReader(Connection Conn, string Mdx, Access.RowsetReaderHandler Handler,
            bool isDrillthrough)
        {
            throw new NotImplementedException();
        }

        protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, Access.RowsetReaderHandler Handler)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Resolves the level's unique name from hierarchy and zero-based level number, then lists
        /// members by that name.
        /// </summary>
        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
        {
            var lvl = GetLevelProps(Conn, Hierarchy, LevelNumber);

            return GetLevelMembersImpl(Conn, lvl["LEVEL_UNIQUE_NAME"]);
        }

        /// <summary>
        /// 0 and Int32.MaxValue are the values the paging overload treats as everything, so no
        /// Subset is added to the query.
        /// </summary>
        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
        {
            return GetLevelMembersImpl(Conn, UniqueName, 0, Int32.MaxValue);
        }
        
        /// <summary>
        /// Returns one dictionary per member of the level. Level 0 is answered from the dimension's
        /// stored outline JSON. Deeper levels are read by running a report as MDX, and start and
        /// count are applied through a Subset on the report.
        /// </summary>
        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
        {
            var lvlMeta = GetLevelProps(Conn, UniqueName);

            // Parsed with the invariant culture, matching how this class writes level numbers.
            var lvlNo = Int32.Parse(lvlMeta["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
            if (lvlNo == 0)
            {
                // Level 0 holds only the dimension's root member, rebuilt from the
                // ESS_OUTLINE_JSON that RetrieveDimensions stored. Start and count are ignored in
                // this branch.
                var dimInfo = GetDimProps(Conn, lvlMeta["DIMENSION_UNIQUE_NAME"]);
                var mItem = JsonConvert.DeserializeObject<MemberOutline>(dimInfo["ESS_OUTLINE_JSON"]);

                var mData = CreateMember(lvlMeta, lvlNo, mItem);
                return new List<Dictionary<string, string>>
                {
                    mData
                };
            }

            // Important use a real MDX request to return members so we get back the correct order and e.g. Time Periods sorted via their generation
            // MDX request executes against grid currently
            var rep = BuildReport(Conn);
            var rowAxis = rep.Axes[Axes.Rows];
            // Empties the row axis so no other dimension stays on rows. The loop always takes
            // index 0 and ends only because each Move takes that dimension off the row axis.
            while (rowAxis.Dimensions.Count > 0)
            {
                rowAxis.Dimensions[0].Move(Axes.Unused);
            }

            var dim = rep.FindDimension(lvlMeta["HIERARCHY_UNIQUE_NAME"]);
            var lvl = InitLevel(Conn, lvlMeta["LEVEL_UNIQUE_NAME"]);
            // Selects the whole level on its hierarchy's dimension; the members are later read
            // back from the column axis.
            dim.MemberSelections.Add(new Data.ReportDefinition.MemberSelection(lvl));

            // Only non-default paging adds a Subset, and start and count are cast to int for its
            // variables.
            if (start != 0 || count != Int32.MaxValue)
            {
                dim.SetFunctions.Add(new Data.ReportDefinition.Subset
                {
                    TakeFrom = Data.ReportDefinition.Subset.TakeFromPlaces.Middle,
                    Start = new IntVariable((int)start),
                    Count = new IntVariable((int)count)
                });
            }

            // Placing the dimension on columns after its selections are set puts the level's
            // members on the axis the reader is checked for below.
            dim.Move(Axes.Columns);

            // build the MDX
            var reader = new MemberInfoReader();
            // Runs the report through the base query path with a reader that collects members per
            // axis.
            this.ExecuteQueryReader(rep, reader);
            // Exactly one member list is expected for columns, since one dimension was placed
            // there. Any other shape falls through to the empty list at the end.
            if (reader.AxisMembers.TryGetValue(Axes.Columns, out var axisMembers)
                && axisMembers.Count == 1)
            {
                var membersList = axisMembers[0];

                // if the level is 0 and there is only one member, we can assume it isn't a normal dimension
                var isDimensionMember = lvlNo == 0 && membersList.Count == 1;
                var memType = isDimensionMember ? 2 : 1;

                // XL3_LEVEL_COUNT counts levels, so the deepest zero-based level is one less. With
                // 4 levels, level 3 is the bottom.
                var maxLvl = int.Parse(GetHierProp(Conn, dim.UniqueName, "XL3_LEVEL_COUNT"),
                                 CultureInfo.InvariantCulture) - 1;
                var isBottom = lvlNo == maxLvl;

                return membersList.Select(mem =>
                {
                    var memData = CreateMetadataDictionary();
                    memData["DIMENSION_UNIQUE_NAME"] = lvlMeta["DIMENSION_UNIQUE_NAME"];
                    memData["HIERARCHY_UNIQUE_NAME"] = lvlMeta["HIERARCHY_UNIQUE_NAME"];
                    memData["LEVEL_UNIQUE_NAME"] = lvlMeta["LEVEL_UNIQUE_NAME"];
                    memData["LEVEL_NUMBER"] = lvlMeta["LEVEL_NUMBER"];
                    memData["MEMBER_UNIQUE_NAME"] = mem.UniqueName;
                    memData["MEMBER_CAPTION"] = mem.Caption;
                    memData["MEMBER_NAME"] = mem.Caption;
                    // The query result carries only unique name and caption, so the caption also
                    // serves as name and key.
                    memData["MEMBER_KEY"] = mem.Caption;
                    // dimensions are ordinarily type 1. top level dimension members are type 2. Whatever!
                    memData["MEMBER_TYPE"] = memType.ToString(CultureInfo.InvariantCulture);
                    // CHILDREN_CARDINALITY is only a 0/1 flag here: 0 on the bottom level and 1 on
                    // every other level, not a real child count.
                    memData["CHILDREN_CARDINALITY"] = isBottom ? 0.ToString(CultureInfo.InvariantCulture) : 1.ToString(CultureInfo.InvariantCulture);
                    return memData;
                }).ToList();
            }

            return new List<Dictionary<string, string>>();
        }

        /// <summary>
        /// Same everything defaults as the level overload, so no offset or limit is sent.
        /// </summary>
        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
        {
            return GetMemberChildrenImpl(Conn, UniqueName, 0, Int32.MaxValue);
        }

        /// <summary>
        /// Lists a member's children through the outline endpoint, using parentUniqueName and
        /// optional offset/limit paging. Each child becomes a member row at the level of the first
        /// child.
        /// </summary>
        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
        {
            // An unparsable name throws rather than returning an empty list.
            if (!MdxParser.TryParseUniqueNameParts(UniqueName, out var parts, true, out _))
                throw new InvalidOperationException("Invalid unique name " + UniqueName);

            // Only the second part of the parsed name goes into the query, and it is URI-escaped
            // so spaces or brackets survive.
            var path = "outline/" + Conn.Database.Value + "/" + Conn.Cube.Value + "?parentUniqueName=" + Uri.EscapeDataString(parts[1]);
            if (start != 0 || count != Int32.MaxValue)
            {
                // For example, start 50 with count 25 appends &offset=50&limit=25.
                path += string.Format("&offset={0}&limit={1}", start, count);
            }
            var memDetails = JsonRequest<PagedObjectList<MemberOutline>>(Conn, path);

            // No children gives an empty list before items[0] is read.
            if (memDetails.items.Length == 0)
            {
                return new List<Dictionary<string, string>>();
            }
            // The first child's level is used for the whole list. For example, generation 3 gives
            // level 2.
            var lvlNo = GetLevelNumber(memDetails.items[0]);

            // GetMemberChildrenImpl will only be called for dimensions, so the dimension name is needed to get the hierarchy
            // the other properties will all be the same, so we can use any item out of the list
            var dimName = GetDimensionName(memDetails.items[0]);
            var dimInfos = GetDimInfos(Conn, dimName);
            var hierarchyName = dimInfos.props["HIERARCHY_UNIQUE_NAME"];
            // Level metadata is looked up by hierarchy name plus number, so the dimension lookup
            // above is needed to find the hierarchy.
            var lvlMeta = GetLevelProps(Conn, hierarchyName, lvlNo);

            return memDetails.items.Select(mem => CreateMember(lvlMeta, lvlNo, mem)).ToList();
        }

        /// <summary>
        /// Root dimension members are level 0 whatever generation they report; every other member
        /// maps generation n to level n-1.
        /// </summary>
        static int GetLevelNumber(MemberOutline mem) // note 0 based
        {
            return mem.dimension ? 0 : (mem.generationNumber - 1);
        }

        /// <summary>
        /// A root member's own name is the dimension name, while other members carry it in
        /// dimensionName.
        /// </summary>
        static string GetDimensionName(MemberOutline mem)
        {
            return mem.dimension ? mem.name : mem.dimensionName;
        }

        (Dictionary<string, string> dimInfo, Dictionary<string, string> props) GetDimInfos(Connection conn,
            string dimName)
        {
            // Matches DIMENSION_NAME exactly. With no match, dimInfo is null and the indexer on
            // the next line throws.
            var dimInfo = GetDimensions(conn).FirstOrDefault(d => d["DIMENSION_NAME"] == dimName);
            // Hierarchy properties are found through DEFAULT_HIERARCHY, which RetrieveDimensions
            // sets to the dimension's own unique name.
            var dimProps = GetHierProps(conn, dimInfo["DEFAULT_HIERARCHY"]);

            return (dimInfo, dimProps);
        }

        /// <summary>
        /// Maps one outline member to a member schema row. Dimension, hierarchy and level names
        /// come from the level metadata; name, key, parent and child count come from the outline
        /// entry.
        /// </summary>
        Dictionary<string, string> CreateMember(Dictionary<string, string> lvlMeta, int lvlNo, MemberOutline mem)
        {
            // Type 2 only for a level-0 member whose level type is 1, which RetrieveLevels assigns
            // to generation 1; every other member is type 1.
            var memType = (lvlNo == 0 && Int32.Parse(lvlMeta["LEVEL_TYPE"], CultureInfo.InvariantCulture) == 1) ? 2 : 1;
            var hierName = lvlMeta["HIERARCHY_UNIQUE_NAME"];

            var memData = CreateMetadataDictionary();
            memData["DIMENSION_UNIQUE_NAME"] = lvlMeta["DIMENSION_UNIQUE_NAME"];
            memData["HIERARCHY_UNIQUE_NAME"] = hierName;
            memData["LEVEL_UNIQUE_NAME"] = lvlMeta["LEVEL_UNIQUE_NAME"];
            memData["LEVEL_NUMBER"] = lvlMeta["LEVEL_NUMBER"];
            // Both the member's and the parent's outline names are normalized against the
            // hierarchy name; root members have no parent and get null.
            memData["MEMBER_UNIQUE_NAME"] = FixMemberName(mem.uniqueName, hierName);
            memData["MEMBER_CAPTION"] = mem.name;
            memData["MEMBER_NAME"] = mem.name;
            memData["MEMBER_KEY"] = mem.memberId;

            // dimensions are ordinarily type 1. top level dimension members are type 2. Whatever!
            memData["MEMBER_TYPE"] = memType.ToString(CultureInfo.InvariantCulture);
            // Unlike the MDX path in GetLevelMembersImpl, this is the real child count from the
            // outline.
            memData["CHILDREN_CARDINALITY"] = mem.numberOfChildren.ToString(CultureInfo.InvariantCulture);
            memData["PARENT_UNIQUE_NAME"] =
                mem.parentName == null ? null : FixMemberName(mem.parentName, hierName);
            memData["MEMBER_ORDINAL"] = null;
            // Derived from the same count, so a member with 0 children reports false.
            memData["XL3_HAS_CHILDREN"] = BoolToSchemaString(mem.numberOfChildren > 0);

            return memData;
        }

        protected override void InitSession(Connection Conn, string key)
        {
            // The clone's id joins connection id and session id with a colon. It is stored under
            // the caller's key, replacing any earlier session for that key.
            SessionConnection sessionConn =
                SessionConnection.CreateClone((Conn.Id + ":" + Conn.SessionID), Conn);
            // note: no IConnectionObject conn
            m_Sessions[key] = sessionConn;
        }

        /// <summary>
        /// No exception is treated as an ADOMD one here.
        /// </summary>
        protected override bool IsAdomdException(Exception ex)
        {
            return false;
        }

        /// <summary>
        /// Tells the base class that a successful response body may still carry an error object,
        /// which IsError then judges.
        /// </summary>
        protected override bool CanHaveErrorIn200Response{
            get
            {
                return true;
            }
        }
        
        protected override bool IsError(object errorObj, HttpRequestExceptionWithDetails ex)
        {
            var errorObject = errorObj as BaseObject;
            // A nonzero errorCode or a non-empty Message counts as an error; bodies of any other
            // type never do.
            return errorObject != null && (errorObject.errorCode != 0 || !errorObject.Message.IsNullOrEmpty());
        }

        protected override Exception CreateException(object errorObj, HttpRequestExceptionWithDetails ex)
        {
            var errorObject = errorObj as BaseObject;
            if (errorObject != null)
            {
                // For example, Message "Member not found" with errorCode 1051 gives "Member not
                // found (1051)", and the request exception is kept as the inner exception.
                string message = errorObject.Message + " (" + errorObject.errorCode + ")";
                // return an exception, so we don't try to parse this
                return new Exception(message, ex);
            }
            // A body that is not a BaseObject leaves the original exception unchanged.
            return ex;
        }

        /// <summary>
        /// Looks up one metadata row. Every failure, including the Alias case, is logged and
        /// returned as null instead of being thrown.
        /// </summary>
        protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            try
            {
                Dictionary<string, string> returnvar;
                if (Schema == Schemas.Members)
                {
                    var memUniqueName = (string) Restrictions[8]; // MEMBER_UNIQUE_NAME

                    if (!MdxParser.TryParseUniqueNameParts(memUniqueName, out var parts, true, out _))
                        throw new InvalidOperationException("Invalid unique name " + memUniqueName);

                    // A two-part name is looked up in the outline by its second part, then mapped
                    // through its dimension, hierarchy and level.
                    if (parts.Length == 2)
                    {
                        var path = "outline/" + Conn.Database.Value + "/" + Conn.Cube.Value + "/" + Uri.EscapeDataString(parts[1]);
                        var memDetails = JsonRequest<MemberOutline>(Conn, path);

                        var dimName = GetDimensionName(memDetails);
                        var dimInfos = GetDimInfos(Conn, dimName);
                        var hierarchyName = dimInfos.props["HIERARCHY_UNIQUE_NAME"];

                        var lvlNo = GetLevelNumber(memDetails);
                        var lvlMeta = GetLevelProps(Conn, hierarchyName, lvlNo);
                        return CreateMember(lvlMeta, lvlNo, memDetails);
                    }
                    
                    // Names with another number of parts are tried as session members; if that
                    // fails too, the result is null.
                    if (this.TryCreateSessionMemberMetadata(Conn, memUniqueName, out var memData))
                    {
                        return memData;
                    }

                    return null;
                }

                if (Schema == Schemas.Alias)
                {
                    throw new NotImplementedException();
                }

                // Other schemas are answered from their rowsets, and whatever that call puts into
                // returnvar is returned, null included.
                this.TryRetrieveOlapRowFromRowset(Conn, Schema, Restrictions, out returnvar);
                return returnvar;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in RetrieveOlapRowImpl");
                return null;
            }
        }

        /// <summary>
        /// Dispatches schema rowsets to the Retrieve methods. Failures inside them, including
        /// RetrieveMeasures throwing NotImplementedException, surface wrapped in MetadataException.
        /// </summary>
        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            try
            {
                if (Schema == Schemas.Catalogs)
                {
                    return RetrieveCatalogs(Conn);
                }
                if (Schema == Schemas.Cubes)
                {
                    return RetrieveCubes(Conn);
                }
                if (Schema == Schemas.Dimensions)
                {
                    return RetrieveDimensions(Conn);
                }
                if (Schema == Schemas.Hierarchies)
                {
                    return RetrieveHierarchies(Conn);
                }
                if (Schema == Schemas.Levels)
                {
                    return RetrieveLevels(Conn);
                }
                if (Schema == Schemas.Measures)
                {
                    return RetrieveMeasures(Conn);
                }
                if (Schema == Schemas.Sets)
                {
                    return RetrieveNamedSets(Conn);
                }
                if (Schema == Schemas.MemberProperties)
                {
                    return RetrieveMemberProperties(Conn);
                }
            }
            catch (Exception ex)
            {
                throw new MetadataException(ex);
            }

            // Unknown schemas reach this line outside the try, so their exception is not wrapped.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Converts the JavaScript-style timestamps in modifiedTime fields into DateTime values.
        /// </summary>
        private static DateTime ToDateTime(long dateTime)
        {
            return DataAccessor.JavascriptTimeStampToDateTime(dateTime);
        }

        /// <summary>
        /// Each application becomes one catalog row.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveCatalogs(Connection conn)
        {
            var appInfo = JsonRequest<PagedObjectList<Application>>(conn, "applications");
            return appInfo.items.Select(app =>
            {
                var catalogData = CreateMetadataDictionary();
                catalogData["CATALOG_NAME"] = app.name;
                catalogData["XL3_CATALOG_CAPTION"] = app.name;
                catalogData["DESCRIPTION"] = app.description;
                catalogData["ROLES"] = app.role;
                // Written in a fixed invariant pattern, so the text is the same under every
                // culture.
                catalogData["DATE_MODIFIED"] = ToDateTime(app.modifiedTime).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                return catalogData;
            }).ToList();
        }

        /// <summary>
        /// Each database of the application named by conn.Database becomes one cube row.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveCubes(Connection conn)
        {
            return JsonRequest<PagedObjectList<Database>>(conn, "applications/" + conn.Database.Value + "/databases")
                .items.Select(db =>
                {
                    var cubeData = CreateMetadataDictionary();
                    cubeData["CATALOG_NAME"] = conn.Database.Value;
                    cubeData["CUBE_NAME"] = db.name;
                    cubeData["CUBE_TYPE"] = "CUBE";
                    // Both flags are fixed for every cube: drillthrough false, write-back true.
                    cubeData["IS_DRILLTHROUGH_ENABLED"] = BoolToSchemaString(false);
                    cubeData["IS_WRITE_ENABLED"] = BoolToSchemaString(true);
                    cubeData["LAST_DATA_UPDATE"] = ToDateTime(db.modifiedTime).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    cubeData["DESCRIPTION"] = db.description;
                    cubeData["CUBE_CAPTION"] = db.name;
                    return cubeData;
                }).ToList();
        }

        /// <summary>
        /// The name "Measures" is checked first, so a Measures dimension is type 2 even if its
        /// outline says TIME. Other TIME dimensions are 1 and all remaining dimensions are 0.
        /// </summary>
        internal static int GetDimensionType(Dimension dim, MemberOutline outDim)
        {
            if (dim.name == "Measures") return 2;
            if (outDim.dimensionType == "TIME") return 1;
            return 0;
        }

        private List<Dictionary<string, string>> RetrieveDimensions(Connection conn)
        {
            // Two calls are made: the dimension list supplies cardinality and order, and the
            // outline supplies each dimension's root member and type.
            var dims = JsonRequest<PagedObjectList<Dimension>>(conn,
                "applications/" + conn.Database.Value + "/databases/" + conn.Cube.Value + "/dimensions");
            var outlineDimsPayload = JsonRequest<PagedObjectList<MemberOutline>>(conn,
                "outline/" + conn.Database.Value + "/" + conn.Cube.Value);
            return dims.items.Select((dim, idx) =>
            {
                // Dimensions are paired with outline entries by exact name.
                var outDim=outlineDimsPayload.items.FirstOrDefault(d => d.name == dim.name);
                if (outDim == null)
                {
                    _logger.Warning("Could not find outline dimension for {dimName}", dim.name);
                    return null; // filter out load/change dims
                }
                var type = GetDimensionType(dim, outDim);
                var dimData = CreateMetadataDictionary();
                dimData["DIMENSION_UNIQUE_NAME"] = FixUniqueNamePart(dim.name);
                dimData["DIMENSION_NAME"] = dim.name;
                dimData["DIMENSION_CAPTION"] = dim.name;
                dimData["DESCRIPTION"] = null;
                dimData["DEFAULT_HIERARCHY"] = FixUniqueNamePart(dim.name);
                dimData["DIMENSION_TYPE"] = type.ToString(CultureInfo.InvariantCulture);
                // The ordinal is the position in the full list before null rows are filtered, so
                // gaps can appear. For example, dims A, B (no outline) and C get ordinals 0 and 2.
                dimData["DIMENSION_ORDINAL"] = idx.ToString(CultureInfo.InvariantCulture);
                dimData["ESS_CARDINALITY"] = dim.members.ToString(CultureInfo.InvariantCulture);
                // Both source objects are kept as JSON so hierarchy and member code can rebuild
                // them without another request.
                dimData["ESS_JSON"] = JsonConvert.SerializeObject(dim);
                dimData["ESS_OUTLINE_JSON"] = JsonConvert.SerializeObject(outDim);
                return dimData;
            }).Where(meta => meta != null).ToList();
        }

        /// <summary>
        /// Builds one hierarchy per dimension, named like the dimension itself, always with ordinal
        /// 0.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveHierarchies(Connection conn)
        {
            return GetDimensions(conn).Select(dim =>
            {
                var dimInfo = JsonConvert.DeserializeObject<Dimension>((string) dim["ESS_JSON"]);
                var outDim = JsonConvert.DeserializeObject<MemberOutline>((string)dim["ESS_OUTLINE_JSON"]);

                var hierData = CreateMetadataDictionary();
                hierData["HIERARCHY_UNIQUE_NAME"] = dim["DEFAULT_HIERARCHY"];
                hierData["HIERARCHY_CAPTION"] = dim["DIMENSION_CAPTION"];
                hierData["DIMENSION_UNIQUE_NAME"] = dim["DIMENSION_UNIQUE_NAME"];
                hierData["DIMENSION_TYPE"] = dim["DIMENSION_TYPE"];
                hierData["HIERARCHY_ORDINAL"] = 0.ToString(CultureInfo.InvariantCulture);
                hierData["HIERARCHY_NAME"] = dim["DIMENSION_NAME"];
                hierData["HIERARCHY_CARDINALITY"] = dim["ESS_CARDINALITY"];
                // The outline root member serves as both all member and default member.
                var memName = FixMemberName(outDim.uniqueName, hierData["HIERARCHY_UNIQUE_NAME"]);
                hierData["ALL_MEMBER"] = memName;
                hierData["DEFAULT_MEMBER"] = memName;
                return hierData;
            }).ToList();
        }

        /// <summary>
        /// Fetches every dimension's generations in parallel, one task per hierarchy, and turns
        /// each generation into a level row.
        /// </summary>
        List<Dictionary<string, string>> RetrieveLevels(Connection conn)
        {
            var dims = GetDimensions(conn);
            var tasks = GetHierarchies(conn).Select(hier =>
            {
                // First throws if a hierarchy has no matching dimension row.
                var dim=dims.First(d => d["DIMENSION_UNIQUE_NAME"] == hier["DIMENSION_UNIQUE_NAME"]);
                // Only the HTTP request runs inside the task. The inner Select is lazy, so the
                // dictionaries are built when SelectMany enumerates the results on the calling
                // thread.
                return Task<IEnumerable<Dictionary<string, string>>>.Factory.StartNew(()=>
                {
                    var dimGenerations = JsonRequest<PagedObjectList<Generation>>(conn,
                        "applications/" + conn.Database.Value + "/databases/" + conn.Cube.Value +
                        "/dimensions/" + dim["DIMENSION_NAME"] + "/generations");

                    return dimGenerations.items.Select(gen =>
                    {
                        // Generation 1 gets level type 1, which CreateMember uses to give the top
                        // member type 2.
                        var genType = gen.number == 1 ? 1 : 0;
                        var lvlData = CreateMetadataDictionary();
                        lvlData["LEVEL_NAME"] = gen.name;
                        lvlData["LEVEL_UNIQUE_NAME"] =
                            AccessorBase.FixUniqueNameParts(dim["DIMENSION_NAME"], gen.name);
                        lvlData["LEVEL_CAPTION"] = gen.name;
                        lvlData["DIMENSION_UNIQUE_NAME"] = hier["DIMENSION_UNIQUE_NAME"];
                        lvlData["HIERARCHY_UNIQUE_NAME"] = hier["HIERARCHY_UNIQUE_NAME"];
                        // Generations count from 1 and levels from 0, so generation 3 is
                        // LEVEL_NUMBER 2, while ESS_GENERATION keeps the original number.
                        lvlData["LEVEL_NUMBER"] = (gen.number - 1).ToString(CultureInfo.InvariantCulture);
                        lvlData["LEVEL_CARDINALITY"] = 1.ToString(CultureInfo.InvariantCulture);
                        lvlData["LEVEL_ATTRIBUTE_HIERARCHY_NAME"] = null;
                        lvlData["LEVEL_ORIGIN"] = 1.ToString(CultureInfo.InvariantCulture);
                        lvlData["LEVEL_TYPE"] = genType.ToString(CultureInfo.InvariantCulture);
                        lvlData["ESS_GENERATION"] = gen.number.ToString(CultureInfo.InvariantCulture);
                        return lvlData;
                    });
                });
            }).ToArray();

            // WaitAll throws an AggregateException if any request fails, so one failing dimension
            // fails the whole call.
            Task.WaitAll(tasks);

            // Rows keep the order of the hierarchy list, because the tasks are read in array
            // order.
            return tasks.SelectMany(t => t.Result).ToList();
        }

        private List<Dictionary<string, string>> RetrieveMeasures(Connection conn)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// No named sets are reported.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveNamedSets(Connection conn)
        {
            return new List<Dictionary<string, string>>();
        }

        /// <summary>
        /// No member properties are reported.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveMemberProperties(Connection conn)
        {
            return new List<Dictionary<string, string>>();
        }

        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema,
            params Tuple<string, object>[] Restrictions)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Exceptions are never converted, so callers keep the original.
        /// </summary>
        protected override bool TryConvertException(Exception originalEx, out Exception newException)
        {
            newException = null;
            return false;
        }

        /// <summary>
        /// A null config means the shared default, which callers clone before changing it.
        /// </summary>
        protected override RequestConfiguration CheckConfig(RequestConfiguration config)
        {
            return config ?? RequestConfiguration.Default;
        }

        /// <summary>
        /// Builds the full request URL by stripping trailing slashes and a trailing /rest/v1 or
        /// /rest from the server value, then joining it with rest/v1/ and the path. This lets the
        /// server be given with or without those segments.
        /// </summary>
        string GetUrl(Connection conn, string path, RequestConfiguration config)
        {
            var basePath = "rest/v1/";

            // links=none is always appended, after ? or & depending on whether the path already
            // has a query. For example, "applications" becomes "applications?links=none".
            var prefix = (path.Contains("?")) ? "&" : "?";
            path = path + prefix + "links=none";

            var server = conn.Server.Value;
            if (server.EndsWith("/"))
            {
                // TrimEnd removes every trailing slash, not just one.
                server = server.TrimEnd('/');
            }
            // Suffixes are compared ignoring case and at most one is removed. For example, a
            // server ending in /essbase/rest/v1/ ends up ending in /essbase.
            if (server.EndsWith("/rest/v1", StringComparison.OrdinalIgnoreCase))
            {

                server = server.ReplaceLast("/rest/v1", "", StringComparison.OrdinalIgnoreCase);
            }
            else if (server.EndsWith("/rest", StringComparison.OrdinalIgnoreCase))
            {
                server = server.ReplaceLast("/rest", "", StringComparison.OrdinalIgnoreCase);
            }

            return CombineUrls(server, basePath + path);
        }

        /// <summary>
        /// These overloads key by host alone and take no lock, unlike the Connection overloads
        /// below.
        /// </summary>
        bool TryGetCookie(Uri uri, out string cookie)
        {
            return _cookies.TryGetValue(uri.Host, out cookie);                        
        }

        void SetCookie(Uri uri, string cookie)
        {
            _cookies[uri.Host] = cookie;
        }

        /// <summary>
        /// The newline separates host from user id in one dictionary key, so different users on the
        /// same host get separate cookies.
        /// </summary>
        private static string CookieKey(Connection conn, Uri uri)
        {
            return uri.Host + "\n" + conn.UserID;
        }

        /// <summary>
        /// Locked because requests may run on several tasks at once.
        /// </summary>
        bool TryGetCookie(Connection conn, Uri uri, out string cookie)
        {
            lock (_cookies)
            {
                return _cookies.TryGetValue(CookieKey(conn, uri), out cookie);
            }
        }

        void SetCookie(Connection conn, Uri uri, string cookie)
        {
            lock (_cookies)
            {
                _cookies[CookieKey(conn, uri)] = cookie;
            }
        }
        
        /// <summary>
        /// Builds one request from the config. It sets the URL from GetUrl, an accept type
        /// defaulting to JSON, culture headers and extra headers, then optional Basic auth with the
        /// stored session cookie, the method and an optional form or JSON body.
        /// </summary>
        protected override HttpRequestMessage CreateRequest(Connection conn, string path, RequestConfiguration config)
        {
            var url = GetUrl(conn, path, config);

            var req = new HttpRequestMessage
            {
                RequestUri = new Uri(url)
            };

            var accept = config.accept ?? "application/json";
            req.Headers.Add("Accept", accept);
            req.Headers.Add("Accept-Encoding", "gzip, deflate");
            // The culture name is sent both in a Language header and as Accept-Language.
            req.Headers.Add("Language", CurrentCulture.Name);
            req.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(CurrentCulture.Name));
            
            if (config.headers != null)
            {
                foreach (var h in config.headers)
                {
                    req.Headers.Add(h.Key, h.Value);
                }
            }

            if (config.auth)
            {
                if (conn.AuthenticationType == AuthenticationTypes.UsernamePassword)
                {
                    // Credentials are encoded as ASCII before Base64, so any non-ASCII character
                    // in user id or password becomes '?'.
                    var auth = conn.UserID + ":" + conn.Password;
                    req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(
                            Encoding.ASCII.GetBytes(
                                auth)));
                }
                else
                {
                    // Only user name and password authentication can build an authenticated
                    // request; other types throw.
                    throw new NotImplementedException();
                }

                string cookie = null;
                // The cookie is sent only when the config asks for a session and one has been
                // stored for this host and user.
                if (config.useSession)
                {
                    TryGetCookie(conn, req.RequestUri, out cookie);
                }
                if (cookie != null)
                {
                    req.Headers.Add("Cookie", cookie);
                }
            }

            req.Method = config.method;

            
            if (config.data != null)
            {
                // Any key/value string sequence, a Dictionary<string, string> included, is sent
                // form-encoded. Every other object, such as the Query body, is serialized to JSON.
                if (config.data is IEnumerable<KeyValuePair<string, string>> d)
                {
                    // forms post data
                    req.Content = new FormUrlEncodedContent(d);
                }
                else
                {
                    // json post data
                    var json = JsonConvert.SerializeObject(config.data);
                    req.Content = new StringContent(json);

                    // StringContent sets its own text/plain Content-Type, so it is removed and
                    // replaced with application/json.
                    req.Content.Headers.Remove("Content-Type");
                    req.Content.Headers.Add("Content-Type", "application/json");
                }
            }

            return req;
        }
        
        /// <summary>
        /// Merges the response's Set-Cookie values into the stored cookie string for this host and
        /// user, so later requests with useSession send the updated session.
        /// </summary>
        public override void OnAfterSendSuccessful(Connection conn, RequestConfiguration config, HttpRequestMessage req,
            HttpResponseMessage resp)
        {
            // there is some issue in the basic http client wrapper with multiple Set-Cookie headers being handled
            if (resp.Headers.TryGetValues("Set-Cookie", out var newCookies))
            {
                var cookies = new CookieContainer();
                // The REST base URL is used both to set and to read cookies, so all of them are
                // returned together below.
                var reqUri = new Uri(GetUrl(conn, "", config));
                if (TryGetCookie(conn, req.RequestUri, out var existingCookie) && existingCookie != null)
                {
                    // Stored values are name=value pairs joined by "; ", so splitting on ';' loads
                    // each pair back into the container.
                    var existing = existingCookie.Split(';');
                    foreach (var cook in existing)
                    {
                        cookies.SetCookies(reqUri, cook);
                    }
                }

                foreach (var c in newCookies)
                {
                    // Only the name=value part is kept, and attributes such as Path or Expires are
                    // dropped. A new value replaces a stored cookie of the same name: stored "s=a"
                    // plus Set-Cookie "s=b; Path=/" and "t=1" yields s=b and t=1.
                    var newCookie = c.Split(';')[0];

                    cookies.SetCookies(reqUri, newCookie);
                }

                // The container's cookies for the base URL are joined back into one Cookie header
                // value.
                var cookie = cookies.GetCookies(reqUri).Cast<Cookie>().Select(c => c.Name + "=" + c.Value)
                    .Join("; ");
                // The cookie string is stored per host and user, so connections to that host with
                // the same user share the session cookie, whatever port they use.
                SetCookie(conn, req.RequestUri, cookie);
            }
        }
    }
}
