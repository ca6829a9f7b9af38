/*
 * Handles the connection and catalog layer of an accessor that talks to an HTTP JSON service. It
 * keeps cookies after authenticated requests and decides which response objects count as errors
 * and what exception each becomes. It also closes connections, clears caches and sends schema
 * rowset requests to their retrievers. Catalogs sit under a workspace hierarchy: GetWorkspaces
 * caches the workspace list in _UserCache, and the private GetCatalogs builds one cached row per
 * model for a workspace. Those rows carry ANA_* properties, which the custom-property readers
 * later use to build model URLs. A metadata cube named XL3ModuleInfo can also be queried to pair
 * each module cube with its functional area, dimensions and line items.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using CsvHelper;
using TalmeVio;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Dorrilia;
using TalmeVio.Data.Dorrilia.Refresh;
using TalmeVio.Data.Access;
using TalmeVio.Data;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Formatting;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

namespace TalmeVio.Data.Dorrilia
{
    using ExportActions = Dictionary<string, Action<string, string, CsvReader, Action<double?, string>>>;

    public partial class DorriliaDataAccessor : HttpJsonDataAccessorBase, IMdqDataAccessor<Member, string>, ICubeDefinitionChangeDataAccessor
    {
        /// <summary>
        /// The monitor gets the liveliness timeout and repeat settings plus the cancellation
        /// source, so it can cancel the request. It takes the connection from the request
        /// configuration rather than from the message.
        /// </summary>
        protected override TalmeVio.Data.HttpRequestTimeoutMonitor CreateTimeoutMonitor(HttpRequestMessage req, RequestConfiguration config,
            CancellationTokenSource cts)
        {
            return new HttpRequestTimeoutMonitor(_logger, GetLivelinessTimeout(), GetLivelinessRepeat(), cts, this, config.connection);
        }

        /// <summary>
        /// Runs only for authenticated requests on a connection that holds XL3_SECURITYTOKEN and
        /// whose response sets cookies. It merges stored cookies with the new ones and stores the
        /// result for the request URI. For example, stored "a=1;b=2" plus header "b=3; Path=/;
        /// HttpOnly" gives "a=1; b=3".
        /// </summary>
        public override void OnAfterSendSuccessful(Connection conn, RequestConfiguration config, HttpRequestMessage req,
            HttpResponseMessage resp)
        {
            if (config.auth && conn.Properties.ContainsKey("XL3_SECURITYTOKEN") && resp.Headers.TryGetValues("Set-Cookie", out var headerCookies))
            {
                // Remembers the authorization parameter that obtained these cookies, so the stored
                // cookies can be tied to that token.
                _tokenForCookies = req.Headers.Authorization.Parameter;

                var cookieContainer = new CookieContainer();
                // The URL is built with an empty path so every cookie is set and read under one
                // URI, whatever path the request used.
                var baseUrl = new Uri(GetUrl(conn, "", config));
                // Existing cookies are loaded first so that a same-named cookie from the response
                // headers overwrites them in the container.
                if (TryGetCookie(req.RequestUri, out var existingCookies) && existingCookies != null)
                {
                    foreach (var cookie in existingCookies.Split(';'))
                    {
                        cookieContainer.SetCookies(baseUrl, cookie);
                    }
                }
                foreach (var headerCookie in headerCookies)
                {
                    // Keeps only the name=value part before the first ';'. Attributes such as Path
                    // or Expires are dropped.
                    var cookie = headerCookie.Split(';')[0];
                    cookieContainer.SetCookies(baseUrl, cookie);
                }

                // Reads every cookie back from the container and joins them as "name=value" pairs
                // separated by "; ".
                var cookies = cookieContainer.GetCookies(baseUrl).Cast<Cookie>().Select(c => $"{c.Name}={c.Value}").Join("; ");

                SetCookie(req.RequestUri, cookies);
            }
        }

        /// <summary>
        /// Matches the key only at the very start or directly after a ';'. For "a=1;sid=2", key
        /// "sid" matches, while "xsid=2" does not match "sid". A null or empty cookie string
        /// returns false.
        /// </summary>
        private static bool CookiesContainsKey(string cookie, string key)
        {
            if (cookie.IsNullOrEmpty())
                return false;

            return cookie.StartsWith(key + "=")
                || cookie.Contains(";" + key + "=");
        }

        /// <summary>
        /// With empty cookies, key "k" and token "t" give "k=t". With cookies "a=1" the result is
        /// "a=1;k=t". An existing entry with the same key is not removed.
        /// </summary>
        private static string AddCookie(string cookies, string key, string token)
        {
            return cookies.IsNullOrEmpty() ? key + "=" + token : cookies + ";" + key + "=" + token;
        }

        /// <summary>
        /// Tells the base class that a response with status 200 may still carry an error object, so
        /// IsError is consulted for those responses too.
        /// </summary>
        protected override bool CanHaveErrorIn200Response => true;

        /// <summary>
        /// The auth status and the ApiResponse status code are checked only when an HTTP exception
        /// is present. A ViewRequestSetResponse with errorInfo counts as an error regardless of
        /// HTTP status.
        /// </summary>
        protected override bool IsError(object errorObj, HttpRequestExceptionWithDetails ex)
        {
            if (ex != null)
            {
                if (errorObj is AuthResponse authResponse && authResponse.status != "SUCCESS")
                    return true;
                if (errorObj is ApiResponse rtd && rtd.status != null && rtd.status.code != 200)
                    return true;
            }
            if (errorObj is ViewRequestSetResponse vqsr)
            {
                if (vqsr?.result?.errorInfo != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Must agree with IsError: each object reported there as an error maps here to a message
        /// with its status or code in brackets. An object that matches no case ends in
        /// NotSupportedException.
        /// </summary>
        protected override Exception CreateException(object errorObj, HttpRequestExceptionWithDetails ex)
        {
            if (errorObj is AuthResponse authResponse && authResponse.status != "SUCCESS")
                return new Exception(authResponse.statusMessage + " (" + authResponse.status + ")", ex);
            if (errorObj is ApiResponse rtd)
            {
                if (rtd.status.code != 200)
                    return new Exception(rtd.status.message + " (" + rtd.status.code + ")", ex);
                // Stale metadata is raised at once as a DataException with code 103, instead of
                // being returned for the caller to throw.
                if (rtd.code == QueryCode.MetadataStale)
                {
                    throw new DataException("Stale data", 103, ex);
                }
            }
            if (errorObj is ViewRequestSetResponse vqsr)
            {
                if (vqsr?.result?.errorInfo != null)
                    return new Exception(vqsr.result.errorInfo.errorMessage, ex);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// This accessor creates no connection objects, so any call here throws.
        /// </summary>
        protected override object CreateConnectionObject(Connection Conn, SessionHandling sessionHandling)
        {
            throw new NotSupportedException();
        }

        protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
        {
            // assume cached connections are recreated as needed after this point
        }

        /// <summary>
        /// Less-specific connections are left untouched. Any other connection first gets
        /// TryRefreshStales and then loses its security token, so it no longer carries
        /// XL3_SECURITYTOKEN.
        /// </summary>
        protected override void CloseConnection(Connection Conn, bool keepSessions)
        {
            if (LessSpecificConnection.IsLessSpecific(Conn))
                return;

            TryRefreshStales(Conn);

            Conn.Properties.Remove("XL3_SECURITYTOKEN");
        }

        /// <summary>
        /// The security token is yielded first and then the base class's properties, so connections
        /// derived as less specific keep the same token.
        /// </summary>
        protected override IEnumerable<string> LessSpecificConnectionPropsToCopy
        {
            get
            {
                yield return "XL3_SECURITYTOKEN";
                foreach (var p in base.LessSpecificConnectionPropsToCopy)
                    yield return p;
            }
        }

        /// <summary>
        /// Besides the base clean-up, drops the cached token information held in _tokenInfo.
        /// </summary>
        protected override void ClearConnectionForSignIn(Connection Conn)
        {
            base.CloseConnection(Conn);
            base.ClearConnectionForSignIn(Conn);
            _tokenInfo = null;
        }

        /// <summary>
        /// Cube-level caches are cleared only when the connection names a cube. They are keyed on
        /// the connection used for the hierarchy member cache, and stale data is refreshed
        /// afterwards. _tokenInfo is reset in every case.
        /// </summary>
        public override void ClearCache(Connection Conn)
        {
            base.ClearCache(Conn);

            if (!Conn.Cube.Value.IsNullOrEmpty())
            {
                // only need to clear per-connection data when cube-specific, since everything else is loaded at connection level and needs a different connection
                var lsConn = GetConnectionForHierarchyMemberCache(Conn);
                ApplicationCache.Clear(lsConn, CurrentCulture);
                _UserCache.Clear(lsConn);
                TryRefreshStales(Conn);
            }
            _tokenInfo = null;
        }

        /// <summary>
        /// Always reports the fixed version "1.0", whatever the connection.
        /// </summary>
        public override string GetServerVersionString(Connection Conn)
        {
            return new Version(1, 0).ToString();
        }

        /// <summary>
        /// Sends each known schema to its retriever. Only the Members schema uses the restrictions.
        /// Any unknown schema throws NotSupportedException.
        /// </summary>
        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            if (Schema == TalmeVio.Data.Access.Schemas.Catalogs)
                return RetrieveCatalogs(Conn);
            if (Schema == TalmeVio.Data.Access.Schemas.Cubes)
                return RetrieveCubes(Conn);
            if (Schema == TalmeVio.Data.Access.Schemas.Dimensions)
                return RetrieveDimensions(Conn);
            if (Schema == TalmeVio.Data.Access.Schemas.Hierarchies)
                return RetrieveHierarchies(Conn);
            if (Schema == TalmeVio.Data.Access.Schemas.Levels)
                return RetrieveLevels(Conn);
            if (Schema == TalmeVio.Data.Access.Schemas.Measures)
                return RetrieveMeasures(Conn);
            if (Schema == TalmeVio.Data.Access.Schemas.Views)
                return RetrieveViews(Conn);
            if (Schema == TalmeVio.Data.Access.Schemas.Sets)
                return RetrieveSets(Conn);
            if (Schema == TalmeVio.Data.Access.Schemas.MemberProperties)
                return RetrieveMemberProperties(Conn);
            if (Schema == TalmeVio.Data.Access.Schemas.Members)
                return this.GetMembers(Conn, Restrictions).ToList();

            throw new NotSupportedException();
        }

        /// <summary>
        /// Holds the connection lock and turns off retries so a failure comes back immediately. It
        /// calls RetrieveWorkspaces, which skips the workspace cache, so the service itself is
        /// contacted.
        /// </summary>
        public override void TestConnectivity(Connection Conn)
        {
            using var iLock = LockConnections();
            using var retry = NoRetry(Conn);
            using var conn = GetLessSpecificConnection(Conn, smart: true);
            RetrieveWorkspaces(conn.Connection);
        }

        /// <summary>
        /// Refreshes only the captions the connection already holds. For example, customer "CustA"
        /// and model name "Plan" give the server caption "CustA\Plan". The base update runs last.
        /// </summary>
        public override void UpdateRenamedConnection(Connection Conn)
        {
            if (Conn.Properties.ContainsKey("XL3_SERVER_CAPTION") && Conn.Properties.TryGetValue("ANA_WORKSPACE_ID", out var wsId))
            {
                var model = GetWorkspaces(Conn).items.FirstOrDefault(x => x.id == wsId);
                if (model != null)
                    Conn.Properties["XL3_SERVER_CAPTION"] = model.customer.name + @"\" + model.name;
            }

            if (Conn.Properties.ContainsKey("XL3_DATABASE_CAPTION"))
            {
                var catalogCaption = GetCatalogProps(Conn)["XL3_CATALOG_CAPTION"];
                Conn.Properties["XL3_DATABASE_CAPTION"] = catalogCaption;
            }

            if (Conn.Properties.ContainsKey("XL3_CUBE_CAPTION"))
            {
                var cubeCaption = GetCubeProp(Conn, "CUBE_CAPTION");
                Conn.Properties["XL3_CUBE_CAPTION"] = cubeCaption;
            }

            base.UpdateRenamedConnection(Conn);
        }

        /// <summary>
        /// For multi-tenant results, builds customer folders that contain workspace folders. For
        /// multi-workspace results, workspaces become top-level folders. Otherwise the list stays
        /// empty. FolderPath is a backslash-separated chain of IDs walked from the root. For
        /// example, "c1\w1" returns the children of workspace w1, and any unknown segment returns
        /// an empty list.
        /// </summary>
        public override List<Folder> GetCatalogFolders(Connection Conn, string FolderPath = null)
        {
            var folders = new List<Folder>();

            var rs = GetWorkspaces(Conn);
            if (rs.items != null)
            {
                foreach (var workspace in rs.items)
                {
                    List<Folder> workspacesParent = null;
                    if (rs.isMultiTenant)
                    {
                        // Customer folders are looked up by ID so that all workspaces of one
                        // customer share a single parent folder.
                        var customerFolder = folders.FirstOrDefault(f => f.ID == workspace.customer.id);
                        if (customerFolder == null)
                        {
                            customerFolder = new Folder
                            {
                                ID = workspace.customer.id,
                                Caption = workspace.customer.name,
                            };
                            folders.Add(customerFolder);
                        }
                        // Workspace folders are added to the customer's child list; nothing in
                        // this method adds folders below a workspace.
                        workspacesParent = customerFolder.Folders;
                    }
                    else if (rs.isMultiWorkspace)
                        workspacesParent = folders;

                    if (workspacesParent != null)
                    {
                        workspacesParent.Add(new Folder
                        {
                            ID = workspace.id,
                            Caption = workspace.name,
                        });
                    }
                }
            }

            if (FolderPath != null)
            {
                var pathItems = FolderPath.Split('\\');
                var childItems = folders;
                foreach (var folderId in pathItems)
                {
                    var folder = childItems.FirstOrDefault(f => f.ID == folderId);
                    if (folder == null)
                        return new List<Folder>();
                    childItems = folder.Folders;
                }
                folders = childItems;
            }

            return folders;
        }

        /// <summary>
        /// With no FolderPath, returns the catalogs of every workspace through the Catalogs rowset.
        /// Otherwise the last path segment is treated as a workspace ID.
        /// </summary>
        public override List<Dictionary<string, string>> GetCatalogs(Connection Conn, string FolderPath = null)
        {
            using var iLock = LockConnections();
            using var conn = GetLessSpecificConnection(Conn, smart: true); // don't cache here because this is confusing to have two caches (one LessSpecific one, one unlessSpecific one)

            if (FolderPath == null)
                return GetOlapRowset(conn.Connection, TalmeVio.Data.Access.Schemas.Catalogs, "CATALOG_NAME", 0);
            else
            {
                // This code has to cope with a FolderPath from 2024.1.15, before which all the catalogs were returned at once for FolderPath=null
                var workspaceId = FolderPath.Split('\\').Last();
                // Uses the cached workspace list and the original connection, not the
                // less-specific one opened above.
                var workspacesResponse = GetWorkspaces(Conn);
                var workspace = workspacesResponse.items.FirstOrDefault(ws => ws.id == workspaceId);
                if (workspace == null)
                {
                    // The ID may instead name a customer, which yields no catalogs. An ID that
                    // matches neither a workspace nor a customer throws ArgumentException.
                    var model = workspacesResponse.items.Select(ws => ws.customer).FirstOrDefault(c => c.id == workspaceId);
                    if (model != null)
                        return new List<Dictionary<string, string>>(); // FolderPath was a customer, so no catalogs located directly within it
                    else
                        throw new ArgumentException($"Could not find workspace {workspaceId}.");
                }
                return GetCatalogs(Conn, workspacesResponse, workspace);
            }
        }

        /// <summary>
        /// The workspace list is cached once per connection under the Tenants schema, with an empty
        /// key and a prefetch policy. Any lookup result other than true counts as a miss, which
        /// fetches the list and caches it.
        /// </summary>
        private WorkspaceDetailsResponse GetWorkspaces(Connection conn)
        {
            var rsx = Schemas.Tenants;
            const string sx = "";
            var pix = new PolicyItem(-1, PolicyTypes.PrefetchAllReferenced);
            if (true != _UserCache.TryGetValue(conn, rsx, sx, pix, out WorkspaceDetailsResponse ws))
            {
                ws = RetrieveWorkspaces(conn);
                TryCacheValue(conn, pix, rsx, sx, ws);
            }
            return ws;
        }

        /// <summary>
        /// Always calls the workspaces endpoint through the private API at DefaultBaseUrl. It logs
        /// the ID, name, customer and data-centre fields of each item before returning the response
        /// unchanged.
        /// </summary>
        private WorkspaceDetailsResponse RetrieveWorkspaces(Connection conn)
        {
            var request = ToPrivateApi(MakeConfig(conn, null, null, true, true, false, false));
            request.customProperties["BaseUrl"] = DefaultBaseUrl;
            var result = JsonRequest<WorkspaceDetailsResponse>(conn, "workspaces", request);
            _logger.Verbose("RetrieveWorkspaces returned {workspacesDetailResponse}",
                result.items.Select(x => new Dictionary<string, string>
                {
                    { "id", x.id },
                    { "name", x.name },
                    { "resourceType", x.resourceType },
                    { "customer.id", x.customer.id },
                    { "customer.name", x.customer.name },
                    { "dataCenterInfo.name", x.dataCenterInfo.name },
                    { "dataCenterInfo.serviceBaseUrl", x.dataCenterInfo.serviceBaseUrl },
                })
            );
            return result;
        }

        /// <summary>
        /// When the connection variables include a workspace ID, the catalog row is looked up by
        /// the database name. If that lookup fails, or there is no workspace ID, the base
        /// properties are used.
        /// </summary>
        public override Dictionary<string, string> GetCatalogProps(Connection Conn)
        {
            if (Conn.PropertyVariables.ContainsKey("ANA_WORKSPACE_ID"))
            {
                if (TryGetOlapRow(Conn, TalmeVio.Data.Access.Schemas.Catalogs, Conn.Database.Value, 0, out var catalog))
                    return catalog;
            }

            return base.GetCatalogProps(Conn);
        }

        /// <summary>
        /// Concatenates the catalogs of each workspace in response order. A response without items
        /// gives an empty list.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveCatalogs(Connection conn)
        {
            var response = GetWorkspaces(conn);
            var catalogs = new List<Dictionary<string, string>>();
            if (response.items != null)
            {
                foreach (var workspace in response.items)
                {
                    var wssCatalogs = GetCatalogs(conn, response, workspace);
                    catalogs.AddRange(wssCatalogs);
                }
            }
            return catalogs;
        }

        /// <summary>
        /// Catalog rows for this workspace already held in the cached rowset are returned first. An
        /// empty match, such as a workspace with no models, falls through and requests the
        /// workspace's models again.
        /// </summary>
        private List<Dictionary<string, string>> GetCatalogs(Connection conn, WorkspaceDetailsResponse workspacesDetailResponse, WorkspaceDetail workspace)
        {
            var policy = GetCachePolicy(conn, TalmeVio.Data.Access.Schemas.Catalogs);

            _UserCache.GetEntireRowsetCached(conn, TalmeVio.Data.Access.Schemas.Catalogs, policy, out var keys);
            if (keys != null)
            {
                var wsCatalogs = GetCachedOlapRowset(conn, TalmeVio.Data.Access.Schemas.Catalogs, keys, "CATALOG_NAME", 0).Where(c => c["ANA_WORKSPACE_ID"] == workspace.id).ToList();
                if (wsCatalogs.Count > 0)
                    return wsCatalogs;
            }

            var catalogs = new List<Dictionary<string, string>>();
            // Multi-tenant results give a folder of "customer\workspace", multi-workspace results
            // give the workspace name, and otherwise the folder stays null.
            var displayFolder = (string)null;
            if (workspacesDetailResponse.isMultiTenant)
                displayFolder = workspace.customer.name + @"\" + workspace.name;
            else if (workspacesDetailResponse.isMultiWorkspace)
                displayFolder = workspace.name;

            var models = "workspaces/" + workspace.id + "/models";
            var request = ToPrivateApi(MakeConfig(conn, null, null, true, true, false, false));
            request.customProperties["BaseUrl"] = DefaultBaseUrl;
            var response = JsonRequest<ModelDetailsResponse>(conn, models, request);
            foreach (var item in response.items)
            {
                var resultRow = CreateMetadataDictionary();
                resultRow["XL3_DISPLAY_FOLDER"] = displayFolder;
                resultRow["XL3_CATALOG_CAPTION"] = item.name;
                resultRow["CATALOG_NAME"] = item.id;
                resultRow["DESCRIPTION"] = null;
                // Holds the local time when the row was built, in invariant "yyyy-MM-dd HH:mm:ss"
                // format, not a date from the service.
                resultRow["DATE_MODIFIED"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                resultRow["ROLES"] = null;

                // These ANA_* values are read back by GetCustomCatalogPropsFromCsvModuleExport to
                // build its customer, workspace and base-URL requests.
                resultRow["ANA_CUSTOMER_ID"] = workspace.customer.id;
                resultRow["ANA_WORKSPACE_ID"] = workspace.id;
                resultRow["ANA_WORKSPACE_BASE_URL"] = workspace.dataCenterInfo.serviceBaseUrl;

                catalogs.Add(resultRow);

                // Each row is cached under its CATALOG_NAME, the key GetCatalogProps looks up
                // through the connection's database name.
                TryCacheOlapRow(conn, TalmeVio.Data.Access.Schemas.Catalogs, "CATALOG_NAME", resultRow);
            }
            _logger.Verbose("GetCatalogs for {workspacename} ({workspaceid}) returned {catalogs}", workspace.name, workspace.id, catalogs);
            return catalogs;
        }

        /// <summary>
        /// Custom properties are added only when XL3_MODEL_FUNC_AREAS is absent. The
        /// XL3RetrievingExtraProps marker stops a nested call on the same connection from starting
        /// the work again. The finally block removes the marker even if adding the properties
        /// throws.
        /// </summary>
        public override Dictionary<string, string> GetCatalogCubeMetadataProps(Connection Conn)
        {
            var cubeProps = base.GetCatalogCubeMetadataProps(Conn);
            if (!cubeProps.ContainsKey("XL3_MODEL_FUNC_AREAS") &&
                !Conn.Properties.ContainsKey("XL3RetrievingExtraProps"))
            {
                try
                {
                    Conn.Properties.Add("XL3RetrievingExtraProps", AccessorBase.BoolToSchemaString(true));
                    AddCustomCatalogProps(Conn, cubeProps);
                }
                finally
                {
                    Conn.Properties.Remove("XL3RetrievingExtraProps");
                }
            }
            return cubeProps;
        }

        private (List<string[]> moduleNames, List<string[]> moduleFuncAreas, List<string[]> moduleDims)
            GetCustomCatalogPropsFromCsvModuleExport(Connection conn, Dictionary<string, string> catProps)
        {
            var config = MakeConfig(conn, null, null, true, true, false, true);
            config = ToUiPath(config);
            var baseUrl = catProps["ANA_WORKSPACE_BASE_URL"];
            config.customProperties["BaseUrl"] = baseUrl;
            var customerId = catProps["ANA_CUSTOMER_ID"];
            var workspaceId = catProps["ANA_WORKSPACE_ID"];
            var modelId = conn.Database.Value; // catalog is modelid

            // The catalog properties must hold ANA_WORKSPACE_BASE_URL, ANA_CUSTOMER_ID and
            // ANA_WORKSPACE_ID; a missing key makes the dictionary lookup throw.
            var response = JsonRequest<ModelUrl>(conn, $"customers/{customerId}/workspaces/{workspaceId}/models/{modelId}/url", config);

            var coreUri = new Uri(response.coreUrl);
            var core = coreUri.LocalPath.TrimStart('/').Split('/');
            // Drops the last segment of the core URL path. For example, coreUrl ".../a/b/c" gives
            // LocalPath "/a/b/c", then segments a, b and c, then "a/b", so the request goes to
            // "a/b/servlet?taskType=export".
            var url = core.Take(core.Length - 1).Join("/");

            // Model actions - metadata export
            var workspaceRequest = MakeConfig(conn, HttpMethod.Post, null, true, true, false, true);
            workspaceRequest = ToPrivateApi(workspaceRequest);
            workspaceRequest.customProperties["BaseUrl"] = baseUrl;
            workspaceRequest.customProperties["InFix"] = ""; // Override default infix because this one doesn'tuse api/v2/

            var evalOrder = 0;
            CsvRequest(conn, url + "/servlet?taskType=export", csv =>
            {
                while (csv.Read())
                {
                    for (int i = 0; i < csv.Parser.Count; i++)
                        csv.GetField(i);
                    evalOrder++;
                }
            }, workspaceRequest);

            return (null, null, null);
        }

        /// <summary>
        /// Looks for a cube captioned XL3ModuleInfo, matched case-insensitively, and returns three
        /// nulls if there is none. Otherwise it queries that cube with measures on columns and
        /// XL3ModuleNames members on rows. Each row whose module caption names a cube becomes pairs
        /// of that cube's name with its functional area, dimensions and line items.
        /// </summary>
        private (List<string[]> moduleNames, List<string[]> moduleFuncAreas, List<string[]> moduleDims)
            GetCustomCatalogPropsFromMetadataCube(Connection conn)
        {
            var cubes = GetCubes(conn);
            var info = cubes.FirstOrDefault(c => string.Equals(c["CUBE_CAPTION"], "XL3ModuleInfo", StringComparison.OrdinalIgnoreCase));
            if (info == null)
                return (null, null, null);
            // A copy is pointed at the metadata cube so the caller's connection keeps its own
            // cube.
            var c = new Connection();
            c.CopyFrom(conn);
            c.Cube = new StringVariable(info["CUBE_NAME"]);
            var report = BuildReport(c);
            // get all modules
            report.MeasuresDimension.MemberSelections.Add(new MemberSelection(InitLevel(c, report.MeasuresHierarchyUniqueName, 0)));
            var modulesDim = report.FindDimension(x => string.Equals(x.Caption, "XL3ModuleNames", StringComparison.OrdinalIgnoreCase));
            modulesDim.MemberSelections.Add(new MemberSelection(InitLevel(c, modulesDim.UniqueName, 0)));

            // Only move dimensions
            report.MeasuresDimension.Move(Axes.Columns);
            modulesDim.Move(Axes.Rows);
            var result = new RowsetReader();
            var qtcv = new QueryToRowsetReaderConvertor(CurrentCulture, result, this, c, null);
            ExecuteQueryReader(report, qtcv);

            // Maps captions to cube names ignoring case. Two cubes whose captions differ only in
            // case would make ToDictionary throw.
            var cubeCaptionToName = cubes.ToDictionary(c => c["CUBE_CAPTION"], c => c["CUBE_NAME"], StringComparer.OrdinalIgnoreCase);

            // FindIndex gives -1 for a column that is not present, and GetString turns that into
            // null, so missing columns just leave those values out.
            var colNamesIdx = result.Rowset.Columns.FindIndex(c => string.Equals(c.Caption, "Functional Area", StringComparison.OrdinalIgnoreCase));
            var colAppliesToIdx = result.Rowset.Columns.FindIndex(c => string.Equals(c.Caption, "Applies To", StringComparison.OrdinalIgnoreCase));
            var colTimescaleIdx = result.Rowset.Columns.FindIndex(c => string.Equals(c.Caption, "Time Scale", StringComparison.OrdinalIgnoreCase));
            var colVersionsIdx = result.Rowset.Columns.FindIndex(c => string.Equals(c.Caption, "Versions", StringComparison.OrdinalIgnoreCase));
            var colLineItemsIdx = result.Rowset.Columns.FindIndex(c => string.Equals(c.Caption, "Line Items", StringComparison.OrdinalIgnoreCase));
            // Returns null when the column is missing or the cell is not a string or is empty.
            // Otherwise it returns the string.
            string GetString(object[] row, int idx) => idx == -1 ? null : row[idx] as string is var s && !s.IsNullOrEmpty() ? s : null;
            var resultNames = new List<string[]>();
            var resultFuncArea = new List<string[]>();
            var resultDims = new List<string[]>();
            var rows = (List<object[]>)result.Rowset.Data;
            foreach (var row in rows)
            {
                var moduleCaption = GetString(row, 0); // First column is dim (by query, not reader)
                // Rows whose first-column caption is not the caption of a known cube are skipped.
                if (cubeCaptionToName.TryGetValue(moduleCaption, out var cubeID))
                {
                    var functionalAreaCaption = GetString(row, colNamesIdx);
                    var appliesToCaption = GetString(row, colAppliesToIdx);
                    var timeScaleCaption = GetString(row, colTimescaleIdx);
                    var versionsCaption = GetString(row, colVersionsIdx);
                    var lineItemCaption = GetString(row, colLineItemsIdx);

                    var dimCaptions = new List<string>();
                    var lineItemDims = new List<string>();
                    // For example, Applies To "Region, Product", Time Scale "Month" and Versions
                    // "Actual" give the dimensions "Region", "Product", "Time Month" and "Version
                    // Actual", each paired with the cube ID.
                    if (appliesToCaption != null)
                        dimCaptions.AddRange(appliesToCaption.Split(',').Select(x => x.Trim()));
                    if (timeScaleCaption != null)
                        dimCaptions.Add("Time " + timeScaleCaption);
                    if (versionsCaption != null)
                        dimCaptions.Add("Version " + versionsCaption);
                    if (lineItemCaption != null)
                        lineItemDims.AddRange(lineItemCaption.Split(',').Select(x => x.Trim()));

                    // Every matched module adds one names entry, with an empty string when it has
                    // no functional area. Dimension and line-item pairs are added only when
                    // present.
                    resultNames.Add(new[] { cubeID, functionalAreaCaption ?? "" });
                    if (dimCaptions.Count > 0)
                    {
                        resultFuncArea.AddRange(dimCaptions.Select(d => new[] { cubeID, d }));
                    }
                    if (lineItemDims.Count > 0)
                    {
                        resultDims.AddRange(lineItemDims.Select(li => new[] { cubeID, li }));
                    }
                }
            }

            return (resultNames, resultFuncArea, resultDims);
        }
    }
}
