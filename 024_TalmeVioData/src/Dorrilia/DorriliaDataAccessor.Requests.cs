/*
 * Builds, addresses and authenticates the HTTP requests that this accessor sends to the Dorrilia
 * service, and also turns formula drilldown rules and refresh view results into local structures.
 * Each request starts as a RequestConfiguration from MakeConfig, may be tagged by the To* helpers
 * with an endpoint flag in customProperties, and is then turned into an HttpRequestMessage by
 * CreateRequest, which asks GetUrl for the address and GetToken for the credentials. GetToken
 * first tries the shared web authentication cache, then the connection's XL3_SECURITYTOKEN
 * property. It refreshes a token that is close to expiry, within the session limit, and otherwise
 * signs in again or throws. Feature flags and the feature-service client are read on first use and
 * then kept in fields for the accessor's lifetime, while CurrentEnvironment is looked up again on
 * every access. Session cookies are kept per host and are dropped whenever the token being sent
 * changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Text;
using System.Xml.Linq;
using CsvHelper.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.Dorrilia.Refresh;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Environments.Dorrilia;
using TalmeVio.Features;
using TalmeVio.Identity;

namespace TalmeVio.Data.Dorrilia;

public partial class DorriliaDataAccessor : HttpJsonDataAccessorBase, IMdqDataAccessor<Member, string>, ICubeDefinitionChangeDataAccessor
{
    protected override IHttpClient HttpClient => _httpClient;

    /// <summary>
    /// Holds one Cookie header string per host name, matched case-insensitively. CreateRequest
    /// empties it when the request's token differs from _tokenForCookies, so a cookie is only
    /// reused alongside the token it was sent with.
    /// </summary>
    private readonly Dictionary<string, string> _cookies =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="DorriliaDataAccessor"/> class.
    /// </summary>
    /// <param name="currentCulture">The culture for the user making the request.</param>
    /// <param name="logger">The logger for the accessor to use.</param>
    /// <param name="httpClient">The HTTP client to use. If not provided, one will be created using <see cref="TalmeVio.Net.GetIHttpClient"/>.</param>
    /// <param name="cache">The user's cache, used to store user friendly names.</param>
    /// <param name="aliases">The user's collection of aliases, to translate aliased to original names.</param>
    /// <param name="queryStateManager">The query state manager, if not provided, the default one will be used.</param>
    /// <param name="httpClientTokenCustomiser">Not used: the accessor adds its own token to each request.</param>
    /// <param name="tokenSource">Not used: tokens come from the accessor's own sign-in.</param>
    /// <param name="model">Not used: the model is read from the connection.</param>
    public DorriliaDataAccessor(
        CultureInfo currentCulture,
        ITalmeVioLogger logger = null,
        IHttpClient httpClient = null,
        IUserCache cache = null,
        IConnectionAliasCollection aliases = null,
        IQueryStateManager queryStateManager = null,
        object httpClientTokenCustomiser = null,
        object tokenSource = null,
        object model = null) : base(currentCulture, logger, cache, aliases)
    {
        CreateHttpClient(httpClient);

        // When no manager is supplied, the accessor gets a fresh QueryStateManager of its own,
        // which is not shared with other accessors.
        _queryStateManager = queryStateManager ?? new QueryStateManager();
    }

    private void CreateHttpClient(IHttpClient httpClient)
    {
        _httpClient = httpClient ?? TalmeVio.Net.GetIHttpClient(true, true);
    }

    #region Model Definition Update Detection

    /// <summary>
    /// Turns each selection rule into member selections grouped by hierarchy. dimensionIdentifiers
    /// and itemIdentifiers are parallel arrays, so ids[ii] pairs with the array of member keys at
    /// memberKeys[ii]. Null rules give an empty collection. A hierarchy that cannot be resolved is
    /// logged and skipped without failing the whole report.
    /// </summary>
    private DimensionCollection SetupFormulaDrilldownAxis(Connection conn, FormulaDrilldownAxisSpecification.SelectionRule[] selectionRules)
    {
        var dims = new DimensionCollection("dimensions");

        var hierarchies = GetHierarchies(conn);

        if (selectionRules != null)
        {
            foreach (var rule in selectionRules)
            {
                var ids = rule.elementAxis.dimensionIdentifiers;
                var memberKeys = rule.elementAxis.itemIdentifiers;

                // memberKeys must have at least as many entries as ids, or the indexing below
                // throws.
                for (int ii = 0; ii < ids.Length; ii++)
                {
                    // Trim('_') removes every leading and trailing underscore but keeps inner
                    // ones, so "__A_1_" becomes "A_1".
                    var memberIds = memberKeys[ii]
                        .Select(m => m.Trim('_'))
                        .ToArray();

                    // Only the first key is used, and only as a hint for TryFindHierarchy when the
                    // identifier itself does not name a hierarchy.
                    var memberId = memberIds.FirstOrDefault();

                    var id = ids[ii].Trim('_');
                    string hierarchyUniqueName = null;
                    if (TryFindHierarchy(conn, id, memberId, out var hierarchy))
                    {
                        hierarchyUniqueName = hierarchy["HIERARCHY_UNIQUE_NAME"];
                    }
                    else
                    {
                        _logger.Error($"Could not find hierarchy {id} in cube {conn.Cube.Name} when building formula drilldown report");
                        continue;
                    }

                    // Reuses an existing dimension when several identifiers resolve to the same
                    // hierarchy, so their member selections build up on one dimension instead of
                    // adding a duplicate.
                    if (!dims.TryGetFirst(d => d.UniqueName == hierarchyUniqueName, out var dim))
                    {
                        dim = InitDimension(conn, hierarchyUniqueName);
                        dims.Add(dim);
                    }

                    var hierarchyMembers = GetHierarchyMembers(conn, hierarchyUniqueName);

                    foreach (var memberKey in memberIds)
                    {
                        // A key that is absent from the hierarchy's key lookup is dropped without
                        // any log entry.
                        if (hierarchyMembers.memberLookupByKey.TryGetValue(memberKey, out var m))
                        {
                            var uniqueName = GetMemberUniqueName(hierarchyUniqueName, m);
                            var mem = InitMember(conn, uniqueName);
                            // Each member is added on its own as a Range selection with 0 as the
                            // third argument.
                            dim.MemberSelections.Add(new MemberSelection(mem, MemberSelectionType.Range, 0));
                        }
                    }
                }
            }
        }

        return dims;
    }

    /// <summary>
    /// Resolves an identifier to a hierarchy row in three steps, in this order. First it matches
    /// ANA_ID exactly. Then it maps the identifier through DimensionTypeIds and takes the first
    /// hierarchy of that provider dimension type. Last, it searches each hierarchy's members for
    /// memberId. The last step calls GetHierarchyMembers for hierarchies in turn until one holds
    /// the key, so its cost grows with the number of hierarchies.
    /// </summary>
    private bool TryFindHierarchy(Connection conn, string id, string memberId, out Dictionary<string, string> foundHierarchy)
    {
        foundHierarchy = null;
        var hierarchies = GetHierarchies(conn);

        foundHierarchy = hierarchies.FirstOrDefault(h => h["ANA_ID"] == id);

        if (foundHierarchy != null)
        {
            return true;
        }

        if (DimensionTypeIds.TryGetValue(id, out var dimtype))
        {
            // Find returns the first match in list order, so when several hierarchies share a
            // dimension type, the earliest one wins.
            foundHierarchy = hierarchies.Find(h => DimensionTypeFromProvider(h["DIMENSION_TYPE"]) == dimtype);

            if (foundHierarchy != null)
            {
                return true;
            }
        }
        
        // With a null or empty memberId the member search is skipped, and the method fails once
        // the first two lookups miss.
        if (!String.IsNullOrEmpty(memberId))
        {
            foreach (var hierarchy in hierarchies)
            {
                var hierarchyMembers = GetHierarchyMembers(conn, hierarchy["HIERARCHY_UNIQUE_NAME"]);
                if (hierarchyMembers.memberLookupByKey.ContainsKey(memberId))
                {
                    foundHierarchy = hierarchy;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Runs a named process in four calls that reuse the same req. The first is a VIEW_REQUEST_SET
    /// call that yields the model definition serial number. The second sends START_PROCESS with
    /// validateOnly true, and the third sends it with validateOnly false to start the process. The
    /// last is a PROGRESS call for the returned task. Later steps change refreshRequest instead of
    /// building a new configuration. The method returns 0 whatever the responses contain.
    /// </summary>
    private object _ExecuteNonQuery(Connection Conn, ExecutableScriptInstruction Instruction)
    {
        var baseUrl = GetRefreshUrl(Conn);

        var refreshRequest = CreateRefreshRequest(Conn);
        refreshRequest.requestType = "VIEW_REQUEST_SET";

        RequestConfiguration req = new RequestConfiguration
        {
            method = HttpMethod.Post,
            data = refreshRequest
        };

        var structureResponseContainer = 
              JsonRefreshRequest<SystemActionResult>(Conn, baseUrl, req);

        // The serial number from the first response is copied into the request before the system
        // action is added, so later calls carry the definition version that was just read.
        refreshRequest.modelDefinitionSerialNumber = structureResponseContainer.result.modelDefinitionSerialNumber;

        refreshRequest.systemActions = new List<SystemAction>()
        {
            new SystemAction()
            {
                // The process id is the script name wrapped in underscores, for example ScriptName
                // "Load" gives "_Load_".
                actionId = "START_PROCESS",
                parameters = new Dictionary<string, object>
                {
                    { "modelId", refreshRequest.modelId },
                    { "processId", "_" + Instruction.ScriptName + "_" },
                    { "validateOnly", true }
                }
            },
        };

        //Validate that the model is ready to run the process
        JsonRefreshRequest(Conn, baseUrl, req);

        // Only the validateOnly flag changes between the validation call and this one, and only
        // the first action's result is read for the task id.
        refreshRequest.systemActions[0].parameters["validateOnly"] = false;
        var actionResponse = JsonRefreshRequest<SystemActionResult>(Conn, baseUrl, req);

        // The progress request is built fresh from CreateRefreshRequest and carries only the task
        // id, not the system actions. It is sent through JsonRequest, and its response is
        // discarded.
        var progressRequest = CreateRefreshRequest(Conn);
        progressRequest.requestType = "PROGRESS";
        progressRequest.taskId = actionResponse.result.systemActionResults[0].taskId;

        RequestConfiguration progressReq = new RequestConfiguration
        {
            method = HttpMethod.Post,
            data = progressRequest
        };

        JsonRequest<ProgressResponse>(Conn, baseUrl, progressReq);

        return 0;
    }
    
    /// <summary>
    /// Splits a combined id of the form entityType * DorriliaEntityTypeMultiplier + entityId into
    /// its two parts.
    /// </summary>
    private static (int entityType, int entityId) GetEntityInfo(long longID)
    {
        // Integer division and remainder undo the packing. With multiplier M, a longID of 3 * M +
        // 17 gives entityType 3 and entityId 17.
        var entityType = (int)(longID / DorriliaEntityTypeMultiplier);
        var entityId = (int)(longID % DorriliaEntityTypeMultiplier);
        return (entityType, entityId);
    }

    private static (int entityType, int entityId) GetEntityInfo(string longID)
    {
        // The id is parsed with the invariant culture, and text that is not a whole number makes
        // long.Parse throw before any splitting happens.
        var longIDValue = long.Parse(longID, CultureInfo.InvariantCulture);
        return GetEntityInfo(longIDValue);
    }

    private static string GetEntityTypeCaption(int entityType)
    {
        // Gives plural captions for the four known EntityTypeCode values and returns null for any
        // other number.
        string caption = entityType switch
        {
            (int)EntityTypeCode.Process => "Processes",
            (int)EntityTypeCode.Import => "Imports",
            (int)EntityTypeCode.Export => "Exports",
            (int)EntityTypeCode.OtherAction => "Other Actions",
            _ => null
        };
        return caption;
    }

    private static string GetEntityTypeCaption(string entityType)
    {
        // Only ASSIGN and COPY_BRANCH get friendlier captions. Any other value, including null,
        // comes back unchanged, so "DELETE" stays "DELETE".
        string caption = entityType switch
        {
            "ASSIGN" => "Assign",
            "COPY_BRANCH" => "Copy Branch",
            _ => entityType
        };
        return caption;
    }


    private DataTable ReadRefreshResponse(ViewRequestSetResponse response)
    {
        // Only the first view request result in the response is turned into a table.
        return ReadRefreshResponse(response.result.viewRequestResults[0]);
    }

    /// <summary>
    /// Builds a table with three fixed entity columns followed by one column per column label. Only
    /// page 0 and the first label level ([0]) of each page are read. Cell values come row by row
    /// from one flat array, so the cell for row ii and label column jj is at cellValues[ii *
    /// columnCount + jj].
    /// </summary>
    private DataTable ReadRefreshResponse(ViewRequestResult viewResult)
    {
        var dataTable = new DataTable();

        dataTable.Columns.Add(new DataColumn("XL3_ANA_EntityID") { Caption = "EntityID" });
        dataTable.Columns.Add(new DataColumn("XL3_ANA_EntityLongID", typeof(long)) { Caption = "EntityLongID" });
        dataTable.Columns.Add(new DataColumn("XL3_ANA_EntityLabel") { Caption = "EntityLabel" });

        var pageResponse = viewResult.columnLabelPages[0];

        for (int ii = 0; ii < pageResponse.count; ii++)
        {
            // The column name is the entity id and the caption is its label. The long id is kept
            // in ExtendedProperties for callers that need it. Two labels with the same entity id
            // would make Columns.Add throw a DuplicateNameException.
            var col =new DataColumn(pageResponse.entityIDs[0][ii]) {Caption = pageResponse.labels[0][ii]};
            col.ExtendedProperties.Add("entityLongID", pageResponse.entityLongIDs[0][ii]);
            dataTable.Columns.Add(col);
        }

        var rowPageResponse = viewResult.rowLabelPages[0];
        for (int ii = 0; ii < rowPageResponse.count; ii++)
        {
            // The three extra slots hold the fixed EntityID, EntityLongID and EntityLabel columns
            // that come before the data cells.
            object[] rowArray = new object[pageResponse.count + 3];

            rowArray[0] = rowPageResponse.entityIDs[0][ii];
            rowArray[1] = rowPageResponse.entityLongIDs[0][ii];
            rowArray[2] = rowPageResponse.labels[0][ii];
            var pageOffset = pageResponse.count * ii;

            for (int jj = 0; jj < pageResponse.count; jj++)
            {
                // Worked example: with 4 label columns, row 2 and column 1 read cellValues[2 * 4 +
                // 1], which is cellValues[9].
                rowArray[3 + jj] = viewResult.dataPages[0].cellValues[pageOffset + jj];
            }

            dataTable.Rows.Add(rowArray);
        }

        return dataTable;
    }


    /// <summary>
    /// Maps each long id, as a string, to its label from the first label level. If an id repeats,
    /// the later label overwrites the earlier one.
    /// </summary>
    private Dictionary<string, string> ReadLabelPageResponse(LabelPageResponse pageResponse)
    {
        //Assume page length of 1
        var labelsById = new Dictionary<string, string>(pageResponse.entityLongIDs[0].Length);

        for (int ii = 0; ii < pageResponse.entityLongIDs[0].Length; ii++)
        {
            labelsById[pageResponse.entityLongIDs[0][ii].ToString()] = pageResponse.labels[0][ii];
        }

        return labelsById;
    }

    #endregion

    /// <summary>
    /// These settings-backed properties fall back to fixed defaults when no DorriliaSettings are
    /// set or a setting is null.
    /// </summary>
    private bool UsePublicApi => _settings?.UsePublicApi ?? false;

    private bool UseDataCenterBaseUrl => _settings?.UseDataCenterBaseUrl ?? true;

    private bool RetryValueMismatchWriteback => _settings?.RetryValueMismatchWriteback ?? false;

    /// <summary>
    /// A token is refreshed once less than this span is left before it expires, with a default of
    /// 600 seconds.
    /// </summary>
    private TimeSpan TokenExpiryRefreshTimeSpan => _settings?.TokenExpiryRefreshTimeSpan ?? TimeSpan.FromSeconds(600);

    private string CdaAppType => _settings?.CdaAppType ?? "talmevio";

    private IEnumerable<string> AvailableModelStatuses => _settings?.AvailableModelStatuses ?? Enumerable.Empty<string>();

    /// <summary>
    /// Resolves the feature service and builds its context only once. The context keeps the
    /// environment name from that first call, even if Settings changes afterwards.
    /// </summary>
    private (ILaunchDarklyFeatureService client, LaunchDarklyContext context) GetLdClient()
    {
        if (_ldClient == null)
        {
            _ldClient = ServiceProvider.Current.GetInstance<ILaunchDarklyFeatureService>();
            _ldCtx = new LaunchDarklyContext
            {
                Environment = new LaunchDarklyContext.ContextEnvironment(null)
                {
                    Dorrilia = CurrentEnvironment.Name
                }
            };
        }

        return (_ldClient, _ldCtx);
    }

    /// <summary>
    /// Read from the feature service on first access and then cached in _useMemberProperties for
    /// the accessor's lifetime.
    /// </summary>
    private bool UseMemberProperties
    {
        get
        {
            if (!_useMemberProperties.HasValue)
            {
                var (ldClient, ldCtx) = GetLdClient();
                _useMemberProperties = ldClient.GetBoolFeatureValue("xl3.data.dorriliaUseMemberProperties", null, ldCtx);
            }

            return _useMemberProperties.Value;
        }
    }

    /// <summary>
    /// Decides whether GetRefreshToken calls auth/refresh or token/refresh. It is read once and
    /// cached.
    /// </summary>
    private bool UseAuthGateway
    {
        get
        {
            if (!_useAuthGateway.HasValue)
            {
                var (ldClient, ldCtx) = GetLdClient();
                _useAuthGateway = ldClient.GetBoolFeatureValue("xl3.data.dorriliaAuthGateway", true, ldCtx);
            }

            return _useAuthGateway.Value;
        }
    }

    /// <summary>
    /// When true, GetUrl sends the authenticate, refresh, validate and logout calls to the
    /// environment's AuthApiBaseUrl, if that URL is set.
    /// </summary>
    private bool UseAuthApiDomain
    {
        get
        {
            if (!_useAuthApiDomain.HasValue)
            {
                var (ldClient, ldCtx) = GetLdClient();
                _useAuthApiDomain = ldClient.GetBoolFeatureValue("xl3.data.dorriliaAuthApiDomain", false, ldCtx);
            }

            return _useAuthApiDomain.Value;
        }
    }

    /// <summary>
    /// Looked up again on every access instead of cached. With no settings it uses "Default", and
    /// it throws ArgumentException when the named environment is not found.
    /// </summary>
    private EnvironmentConfiguration CurrentEnvironment
    {
        get
        {
            var environmentName = _settings?.EnvironmentName ?? "Default";
            var environment = EnvironmentConfiguration.GetEnvironment(environmentName);
            if (environment == null)
            {
                throw new ArgumentException($"Could not find the environment {environmentName}.");
            }

            return environment;
        }
    }

    private bool IsDefaultEnvironment => CurrentEnvironment.Name == "Default";

    /// <summary>
    /// Assigning any value that is not DorriliaSettings sets _settings to null, so every
    /// settings-backed property falls back to its default.
    /// </summary>
    public override object Settings
    {
        get => _settings;
        set => _settings = value as DorriliaSettings;
    }

    protected override RequestConfiguration CheckConfig(RequestConfiguration config)
    {
        // A null config becomes a GET that uses auth and a session but has no connection and no
        // liveliness monitoring.
        return config ?? MakeConfig(null, monitor: false);
    }

    /// <summary>
    /// addPrivateApiPath and addSyncVersion are taken as given: the calls that set them go to auth/
    /// paths, which GetUrl sends to the environment's base URL without any API path, and no sync
    /// version is kept for a connection here.
    /// </summary>
    private RequestConfiguration MakeConfig(
        Connection conn,
        HttpMethod method = null,
        object data = null,
        bool auth = true,
        bool useSession = true,
        bool getODataMetadata = false,
        bool monitor = true,
        bool addPrivateApiPath = false,
        bool addSyncVersion = false)
    {
        var config = new RequestConfiguration
        {
            connection = conn,
            method = method ?? HttpMethod.Get,
            data = data,
            auth = auth,
            useSession = useSession,
            getODataMetadata = getODataMetadata,
        };

        // Monitoring is on by default. It only takes effect with a connection, by setting the
        // MonitorLiveliness flag that RequestHasLivelinessProbe checks. Callers without a
        // connection pass monitor: false to avoid the warning.
        if (monitor)
        {
            if (conn == null)
            {
                _logger.Warning("Attempt to monitor a request without a connection.");
            }
            else
            {
                SetCustomProp(config, "MonitorLiveliness", "1");
            }
        }

        return config;
    }

    private static void SetCustomProp(RequestConfiguration config, string key, string value)
    {
        // The dictionary is created on first use, and setting the same key again overwrites its
        // value.
        config.customProperties ??= new Dictionary<string, string>();
        config.customProperties[key] = value;
    }

    private static RequestConfiguration ToDefaultPrivateApi(RequestConfiguration config) =>
        ToEndpoint(config, "UseDefaultPrivateApi");
    private static RequestConfiguration ToPrivateApi(RequestConfiguration config) =>
        ToEndpoint(config, "UsePrivateApi");
    private static RequestConfiguration ToJsonRpc(RequestConfiguration config) =>
        ToEndpoint(config, "UseJsonRpc");
    private static RequestConfiguration ToUiPath(RequestConfiguration config) =>
        ToEndpoint(config, "UseUiPath");
    private static RequestConfiguration ToSpringboardPath(RequestConfiguration config) =>
        ToEndpoint(config, "UseSpringboardPath");
    private static RequestConfiguration ToCollaborationActionsService(RequestConfiguration config) =>
        ToEndpoint(config, "UseCollaborationActionsService");
    private static RequestConfiguration ToModellingService(RequestConfiguration config) =>
        ToEndpoint(config, "UseModellingService");
    /// <summary>
    /// Works on a clone so the caller's config is left untouched. Flags build up on the clone, so
    /// applying two To* helpers sets both flags, and GetUrl then honours whichever it checks first.
    /// </summary>
    private static RequestConfiguration ToEndpoint(RequestConfiguration config, string endpointType)
    {
        var newConfig = config.Clone();
        SetCustomProp(newConfig, endpointType, "1");
        return newConfig;
    }

    private static bool IsDefaultPrivateApi(RequestConfiguration config) =>
        IsEndpoint(config, "UseDefaultPrivateApi");
    private static bool IsPrivateApi(RequestConfiguration config) =>
        IsEndpoint(config, "UsePrivateApi");
    private static bool IsJsonRpc(RequestConfiguration config) =>
        IsEndpoint(config, "UseJsonRpc");
    private static bool IsUiPath(RequestConfiguration config) =>
        IsEndpoint(config, "UseUiPath");
    private static bool IsSpringboardPath(RequestConfiguration config) =>
        IsEndpoint(config, "UseSpringboardPath");
    private static bool IsCollaborationActionsService(RequestConfiguration config) =>
        IsEndpoint(config, "UseCollaborationActionsService");
    private static bool IsModellingService(RequestConfiguration config) =>
        IsEndpoint(config, "UseModellingService");
    /// <summary>
    /// Only the exact string "1" counts as set, and a missing dictionary or key counts as not set.
    /// </summary>
    private static bool IsEndpoint(RequestConfiguration config, string endpointType) =>
        config.customProperties != null &&
        config.customProperties.TryGetValue(endpointType, out var value) &&
        value == "1";

    private bool TryGetCookie(Uri uri, out string cookie)
    {
        // Cookies are keyed by Uri.Host alone, so requests to one host share a cookie whatever
        // their path or port.
        return _cookies.TryGetValue(uri.Host, out cookie);
    }

    private void SetCookie(Uri uri, string cookie)
    {
        _cookies[uri.Host] = cookie;
    }

    /// <summary>
    /// Gets the default settings for an OAuth connection.
    /// </summary>
    /// <remarks>
    /// There isn't a default environment at this level. In practice we won't use multiple environments so grab the first one.
    /// </remarks>
    /// <param name="Conn">The connection.</param>
    /// <returns>A new <see cref="IOAuthConfiguration"/> containing the settings for an OAuth connection.</returns>
    public override IOAuthConfiguration GetOAuthConfig(Connection Conn)
    {
        // The authorize URI comes from the current environment's base URL, while the token URI
        // comes from DefaultBaseUrl.
        var eml = CurrentEnvironment;

        return new OAuthConfiguration
        {
            AuthorizeUri = $"{eml.BaseUrl}/auth/authorize",
            RedirectUri = $"{eml.UniversalAuth.LoginBaseUrl}/login-end.html",
            TokenUri = $"{DefaultBaseUrl}/oauth/token",
            TokenType = null,
            ResponseType = "code",
            ClientID = eml.UniversalAuth.AuthClientId,
            ClientName = eml.UniversalAuth.AuthClientName
        };
    }

    private TokenInfo GetOAuthToken(Connection conn, string path)
    {
        // OAuth passes false, so a failed refresh keeps the old token instead of clearing it.
        var token = GetToken(conn, path, false);
        return token;
    }

    private TokenInfo GetNamePasswordToken(Connection conn, string path)
    {
        // Name/password passes true, so a token that cannot be refreshed is cleared and GetToken
        // signs in again with the stored credentials.
        var token = GetToken(conn, path, true);
        return token;
    }

    /// <summary>
    /// Finds a token by trying the shared authentication cache first and then the connection
    /// property. It refreshes the token when it is near expiry, and signs in when nothing usable is
    /// left. The result is always written back to the connection as JSON.
    /// </summary>
    internal TokenInfo GetToken(Connection conn, string path, bool clearIfCantRefresh)
    {
        TokenInfo tokenInfo = null;
        var serializer = new JsonParsing();

        var authCache = ServiceProvider.Current.GetInstance<IWebAuthenticationCache>();
        if (authCache.TryGetDorriliaToken(out var cachedToken))
        {
            tokenInfo = serializer.GetTokenFromString(cachedToken);
        }

        if (tokenInfo == null  && conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var tokenVal))
        {
            tokenInfo = serializer.GetTokenFromString(tokenVal);
        }

        // Refresh and logout requests also go through CreateRequest and so through this method.
        // Returning here, before the expiry check, stops a refresh call from starting another
        // refresh.
        if (path is "auth/refresh" or "token/refresh" or "token/logout")
        {
            return tokenInfo;
        }

        if (tokenInfo?.expiresAt > 0)
        {
            // For example, with the default 600 seconds, a token that expires in 5 minutes gives
            // now + 10 minutes, which is later than the expiry, so it is refreshed. A token whose
            // expiresAt is 0 is never refreshed here.
            if (DateTime.UtcNow.Add(TokenExpiryRefreshTimeSpan) > tokenInfo.ExpiresAt)
            {
                try
                {
                    var refreshToken = GetRefreshToken(conn);
                    if (refreshToken != null)
                    {
                        tokenInfo = refreshToken;
                        // The refreshed token is written back to the shared cache so that later
                        // lookups start from it.
                        authCache.DorriliaToken = JsonConvert.SerializeObject(tokenInfo);
                    }
                    else if (clearIfCantRefresh)
                    {
                        tokenInfo = null;
                    }
                }
                catch
                {
                    if (clearIfCantRefresh)
                    {
                        tokenInfo = null;
                    }
                }
            }
        }

        if (tokenInfo == null)
        {
            if (conn.AuthenticationType == AuthenticationTypes.OAuth)
            {
                // OAuth tokens cannot be obtained here, so the caller is told that a web sign-in
                // is needed.
                throw new ConnectionException("No token for connection", ConnectionException.Reasons.RequiresWebAuth);
            }
            else if (conn.AuthenticationType == AuthenticationTypes.UsernamePassword)
            {
                // Throws when no password is required or when either credential is missing, so
                // token/authenticate is only sent with both set.
                if (!conn.RequiresPassword.Value || conn.UserID.IsNullOrEmpty() || conn.Password.IsNullOrEmpty())
                {
                    throw new ConnectionException("Username/password not set", ConnectionException.Reasons.RequiresLogon);
                }

                var cfg = MakeConfig(conn, HttpMethod.Post, monitor: false);
                using (NoRetry(conn))
                {
                    // CreateRequest sends this path with a Basic header built from the user id and
                    // password instead of a token.
                    var response = JsonRequest<TokenInfoResponse>(conn, "token/authenticate", cfg);
                    tokenInfo = response.tokenInfo;
                    _logger.Verbose("Name/Password token expires at {expiresAt}.", tokenInfo.expiresAt);
                }
            }
        }

        // Its key is also added to NonPersistedKeys. When no token was found and none was created,
        // the JSON written is "null".
        conn.Properties["XL3_SECURITYTOKEN"] = JsonConvert.SerializeObject(tokenInfo);
        conn.Properties.NonPersistedKeys.Add("XL3_SECURITYTOKEN");

        return tokenInfo;
    }

    /// <summary>
    /// Refreshes the token only while the session limit from the authentication cache has not
    /// passed. A refreshed token that would outlive that limit is discarded, so a session ending at
    /// 12:00 never gets a token that expires at 12:05.
    /// </summary>
    private TokenInfo GetRefreshToken(Connection conn)
    {
        var authCache = ServiceProvider.Current.GetInstance<IWebAuthenticationCache>();
        var sessionEndAt = authCache.DorriliaSessionEndsAt;

        if (DateTimeOffset.UtcNow >= sessionEndAt)
        {
            _logger.Verbose("Not refreshing token, session limit reached at {sessionEndsAt}.", sessionEndAt);
            return null;
        }

        var cfg = MakeConfig(conn, HttpMethod.Post, monitor: false);
        using (NoRetry(conn))
        {
            var refreshEndpoint = UseAuthGateway ? "auth/refresh" : "token/refresh";
            var response = JsonRequest<TokenInfoResponse>(conn, refreshEndpoint, cfg);
            var tokenInfo = response.tokenInfo;
            _logger.Verbose("Refresh token expires at {expiresAt}.", tokenInfo.expiresAt);

            // don't extend the session
            if (tokenInfo.ExpiresAt > sessionEndAt)
            {
                _logger.Information("Discarding refreshed token, it expires after the session limit at {sessionEndsAt}.", sessionEndAt);
                return null;
            }

            return tokenInfo;
        }
    }

    public override string RefreshToken(Connection conn)
    {
        // Unlike GetToken, this neither stores the refreshed token in the cache nor puts it on the
        // connection.
        var token = GetRefreshToken(conn);

        if (token != null)
        {
            return JsonConvert.SerializeObject(token);
        }

        return null;
    }

    /// <summary>
    /// Builds the request address. token/ and auth/ paths go to the environment's base URL, or to
    /// the auth API domain for the four authentication endpoints. Other paths take a base URL and
    /// infix from the first endpoint flag found, in the order shown below. By default the address
    /// is the API base URL plus "2/0/" plus the path, so "models" becomes "2/0/models" under
    /// ApiBaseUrl.
    /// </summary>
    private string GetUrl(Connection conn, string path, RequestConfiguration config)
    {
        if (path.StartsWith("token/") || path.StartsWith("auth/"))
        {
            var env = CurrentEnvironment;
            var isAuthenticationEndpoint =
                path.EndsWith("/authenticate") ||
                path.EndsWith("/refresh") ||
                path.EndsWith("/validate") ||
                path.EndsWith("/logout");

            return CombineUrls(
                UseAuthApiDomain && isAuthenticationEndpoint && !env.AuthApiBaseUrl.IsNullOrEmpty() 
                    ? env.AuthApiBaseUrl 
                    : env.BaseUrl,
                path);
        }

        var usePrivateApi = IsPrivateApi(config);
        var useDefaultPrivateApi = IsDefaultPrivateApi(config);
        var useJsonRpc = IsJsonRpc(config);
        var useUiPath = IsUiPath(config);
        var useSpringboardPath = IsSpringboardPath(config);
        var useCollaborationActionsService = IsCollaborationActionsService(config);
        var useModellingService = IsModellingService(config);
        string baseUrl;
        string infix;
        if (usePrivateApi)
        {
            baseUrl = GetPrivateBaseUrl(conn, config);
            // When several endpoint flags are set, the private API wins because it is checked
            // first.
            infix = "extensions/0/3/";
        }
        else if (useDefaultPrivateApi)
        {
            baseUrl = DefaultBaseUrl;
            // A null infix means the path is combined with DefaultBaseUrl unchanged.
            infix = null;
        }
        else if (useJsonRpc)
        {
            var urls = GetServiceUrls(conn);
            // JSON-RPC calls ignore the path and any InFix override, and always go to the core
            // base URL plus "jsonrpc".
            return urls.CoreBaseUrl + "jsonrpc";
        }
        else if (useUiPath)
        {
            baseUrl = GetPrivateBaseUrl(conn, config);
            infix = "a/springboard-platform-gateway-service/";
        }
        else if (useSpringboardPath)
        {
            baseUrl = GetPrivateBaseUrl(conn, config);
            infix = "a/springboard-definition-service/";
        }
        else if (useCollaborationActionsService)
        {
            baseUrl = GetPrivateBaseUrl(conn, config);
            infix = "a/collaboration-actions-service/";
        }
        else if (useModellingService)
        {
            baseUrl = GetPrivateBaseUrl(conn, config);
            infix = "a/modeling-service/";
        }
        else
        {
            // When the environment has no API base URL, the request falls back to the private base
            // URL with the same "2/0/" infix.
            baseUrl = CurrentEnvironment.ApiBaseUrl ?? GetPrivateBaseUrl(conn, config);
            infix = "2/0/";
        }
        // An InFix custom property replaces whatever infix was chosen above. An empty value
        // removes the infix altogether.
        if (config.customProperties != null && config.customProperties.TryGetValue("InFix", out var configInFix))
        {
            infix = configInFix;
        }

        return CombineUrls(baseUrl, infix + path);
    }

    protected override HttpRequestMessage CreateRequest(Connection conn, string path, RequestConfiguration config)
    {
        // The query from config is added after the base address is chosen, so it applies to every
        // endpoint kind.
        var uri = new Uri(GetUrl(conn, path, config));
        uri = AddQuery(config, uri);

        var req = new HttpRequestMessage { RequestUri = uri };

        var accept = config.accept ?? "application/json";
        req.Headers.Add("Accept", accept);
        req.Headers.Add("Accept-Encoding", "gzip, deflate");
        req.Headers.Add("Language", CurrentCulture.Name);
        req.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(CurrentCulture.Name));
        
        TalmeVio.Net.AddUserAgent(req);

        if (config.headers != null)
        {
            foreach (var kv in config.headers)
            {
                req.Headers.Add(kv.Key, kv.Value);
            }
        }

        if (config.auth)
        {
            if (path == "token/authenticate")
            {
                var authString = conn.UserID + ":" + conn.Password;
                // Basic credentials are the user id and password joined with a colon, for example
                // "user:pw", then Base64 encoded.
                req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(authString)));
            }
            else
            {
                // This may sign in or refresh before the request is sent, and throws
                // ConnectionException when a token is needed and none can be obtained.
                var token = GetToken(conn, path)?.tokenValue;
                req.Headers.Authorization = new AuthenticationHeaderValue("DorriliaAuthToken", token);

                string cookie = null;
                if (config.useSession)
                {
                    // Stored cookies are dropped when the token changes, so a session cookie is
                    // never sent with a token other than the one it came with.
                    if (token != _tokenForCookies)
                    {
                        _cookies.Clear();
                        _tokenForCookies = null;
                    }
                    else
                    {
                        TryGetCookie(req.RequestUri, out cookie);
                    }
                }

                // JSON-RPC and UI-path calls also carry the token as an "att" cookie, unless the
                // cookie string already holds one.
                if (IsJsonRpc(config) || IsUiPath(config))
                {
                    if (!CookiesContainsKey(cookie, "att"))
                    {
                        cookie = AddCookie(cookie, "att", token);
                    }
                }

                // The cookie can be present even when useSession is false, because the att cookie
                // above is added regardless of the session setting.
                if (cookie != null)
                {
                    req.Headers.Add("Cookie", cookie);
                }
            }
        }

        req.Method = config.method;

        if (config.data != null)
        {
            // The order of these checks matters. A Dictionary<string, string> is sent as a form
            // because it is a sequence of key/value pairs, byte arrays are sent raw, and anything
            // else is sent as JSON.
            if (config.data is IEnumerable<KeyValuePair<string, string>> enumerable)
            {
                req.Content = new FormUrlEncodedContent(enumerable);
            }
            else if (config.data is byte[] bytes)
            {
                req.Content = new ByteArrayContent(bytes);
            }
            else
            {
                var body = JsonConvert.SerializeObject(config.data);
                req.Content = new StringContent(body);
                // StringContent adds its own text/plain content type, so it is removed and
                // replaced with application/json.
                req.Content.Headers.Remove("Content-Type");
                req.Content.Headers.Add("Content-Type", "application/json");
            }
        }

        return req;
    }

    private bool TryGetToken(Connection conn, string path, out TokenInfo tokenInfo)
    {
        // Any failure, including a ConnectionException that asks for a sign-in, is turned into a
        // false result.
        try
        {
            tokenInfo = GetToken(conn, path);
        }
        catch
        {
            tokenInfo = null;
        }

        return tokenInfo != null;
    }

    /// <summary>
    /// Chooses the refresh policy by authentication type, and throws ArgumentException for any type
    /// other than OAuth or username and password.
    /// </summary>
    private TokenInfo GetToken(Connection conn, string path)
    {
        TokenInfo tokenInfo;

        if (conn.AuthenticationType == AuthenticationTypes.OAuth)
        {
            tokenInfo = GetOAuthToken(conn, path);
        }
        else if (conn.AuthenticationType == AuthenticationTypes.UsernamePassword)
        {
            tokenInfo = GetNamePasswordToken(conn, path);
        }
        else
        {
            throw new ArgumentException($"Invalid {nameof(conn.AuthenticationType)} {conn.AuthenticationType}.");
        }

        return tokenInfo;
    }

    protected override bool RequestHasLivelinessProbe(HttpRequestMessage req, RequestConfiguration config)
    {
        if (config.connection != null)
        {
            // Only requests that have a connection and the MonitorLiveliness flag set by
            // MakeConfig are probed here. All other requests are left to the base class.
            if (config.customProperties?.TryGetValue("MonitorLiveliness", out var mon) == true && mon == "1")
            {
                return true;
            }
        }

        return base.RequestHasLivelinessProbe(req, config);
    }

    protected override TimeSpan GetLivelinessTimeout()
    {
        return TimeSpan.FromSeconds(10);
    }

    protected override TimeSpan GetLivelinessRepeat()
    {
        return TimeSpan.FromMinutes(1);
    }
}
