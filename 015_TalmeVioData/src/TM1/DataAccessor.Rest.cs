/*
 * Sends the TM1 accessor's requests to the TM1 REST API and turns the JSON answers into schema
 * rowsets, each a list of string dictionaries keyed by column name. CreateRequest picks the base
 * URL: the connection's server root when the configuration carries the ServerUrlProp key, else the
 * database's own server found through GetDatabaseUrl, which may first read the admin host's
 * Servers list through RetrieveCatalogs and cache the result. Sign-in state lives in the
 * connection's properties: OnAfterSendSuccessful stores the session id from the response cookie,
 * CreateRequest sends it back, ShouldRetryCommandImpl drops it on a 401 so the retry signs in with
 * credentials, and CloseConnection ends it. Errors reach callers through ReadError, which both
 * IsError and CreateException use.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.PivotDefinition;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// The REST core of the TM1 accessor: where a request goes (the TM1 server's own HTTP port, found through the admin
    /// host's Servers list when the connection names a database), how it signs in (Basic or CAM namespace credentials,
    /// then the TM1SessionId cookie the server hands back), how TM1's OData errors become exceptions, and the metadata
    /// rowsets (catalogs, cubes, dimensions, hierarchies, levels, member properties) read from the REST API (api/v1).
    /// </summary>
    public partial class DataAccessor
    {
        /// <summary>
        /// The TM1 attribute kinds, as stored in TM1_MEMBERPROPERTY_TYPE; only symbolic (string) attributes can be
        /// searched with the OData string functions.
        /// </summary>
        private enum MDPROP_MEMBER
        {
            /// <summary>
            /// These numbers are what RetrieveDimensionRows writes, cast to int, into the member
            /// property type column: a numeric attribute gives "1", an alias "3" and any other
            /// attribute "2".
            /// </summary>
            MDPROP_NUMERIC = 1,
            MDPROP_SYMBOLIC = 2,
            MDPROP_ALIAS = 3
        }

        /// <summary>
        /// A key in a configuration's customProperties; CreateRequest tests only that the key is
        /// present, never its value, to send the request to the server root instead of the database
        /// URL.
        /// </summary>
        private const string ServerUrlProp = "TM1UseServerUrl";

        /// <summary>
        /// Null whenever Settings was given something that is not a TM1Settings; every reader uses
        /// null-conditional access, so null means localisation on, no default CAM namespace and the
        /// server used as host.
        /// </summary>
        private TM1Settings TM1Settings { get; set; }

        /// <summary>
        /// The GUID is the schema id RetrieveOlapRowsetImpl compares against to route a rowset
        /// request to RetrieveAllHierarchiesForDatabase.
        /// </summary>
        static DataAccessor()
        {
            TupleMemberStandardProperties = new[] { "Name", "UniqueName", "Type", "Ordinal", "Weight", "DisplayInfo" };
            AllHierarchiesSchemaGuid = new Guid("0D6C8C3E-52F4-4C8B-9C1E-7B2F5E1A9D41");
        }

        public override object Settings
        {
            get => TM1Settings;
            set
            {
                // The "as" cast turns a settings object of any other type into null rather than
                // throwing, and SSL certificate checking then falls back to off.
                TM1Settings = value as TM1Settings;
                CheckSslCertificates = TM1Settings?.CheckSslCertificates ?? false;
            }
        }

        #region Requests

        /// <summary>
        /// An OData key literal: quoted, quotes doubled, then escaped for the URL path.
        /// </summary>
        internal static string EscapeForODataUrl(string name)
        {
            // Quotes are doubled before escaping, so the doubling happens on the raw text, and the
            // outer quotes are added afterwards so they stay literal; null gives a pair of quotes
            // around nothing, and "North East" gives 'North%20East'.
            return "'" + Uri.EscapeDataString((name ?? "").Replace("'", "''")) + "'";
        }

        /// <summary>
        /// A request configuration for a JSON call. Requests that must not be cut short get no timeout of their own
        /// (the command timeout still applies where the caller sets it). allowRepeat and supressLocalization are noted on
        /// the configuration for the callers that decide retries and localisation themselves (see NoLocalize).
        /// </summary>
        private RequestConfiguration MakeConfig(HttpMethod method, object data = null, bool allowRepeat = false, bool supressLocalization = false, bool timesOutIfTakingTooLong = true)
        {
            // The headers dictionary always exists, so ServerConfig and NoLocalize can change it
            // without null checks; the two flags are stored as schema strings, not bools.
            var config = new RequestConfiguration
            {
                method = method,
                data = data,
                dataType = "json",
                headers = new Dictionary<string, string>(),
                customProperties = new Dictionary<string, string>
                {
                    { "AllowRepeat", BoolToSchemaString(allowRepeat) },
                    { "SupressLocalization", BoolToSchemaString(supressLocalization) }
                }
            };
            // Only an explicit Localize of false stops the header; with no settings, or Localize
            // left unset, the current culture's name (for example "de-DE") is sent.
            if (TM1Settings?.Localize != false)
                config.headers["Accept-Language"] = CurrentCulture.Name;
            // int.MaxValue stands for "no limit of its own" on this configuration.
            if (!timesOutIfTakingTooLong)
                config.Timeout = int.MaxValue;
            return config;
        }

        /// <summary>
        /// The same request without the language header, so the server returns names and captions unlocalised.
        /// </summary>
        private static RequestConfiguration NoLocalize(RequestConfiguration config)
        {
            // The clone's Timeout is set from the original after cloning, so the unlocalised copy
            // keeps the same time limit.
            var ret = config.Clone();
            ret.Timeout = config.Timeout;
            // The null-conditional call leaves a configuration that has no headers unchanged.
            ret.headers?.Remove("Accept-Language");
            return ret;
        }

        protected override RequestConfiguration CheckConfig(RequestConfiguration config)
        {
            // A caller that passes no configuration gets a plain GET with the default language
            // header and timeout.
            return config ?? MakeConfig(HttpMethod.Get);
        }

        protected override HttpRequestMessage CreateRequest(Connection conn, string path, RequestConfiguration config)
        {
            bool useServer = config.customProperties != null && config.customProperties.ContainsKey(ServerUrlProp);
            string url = (useServer ? GetServerRoot(conn) : GetDatabaseUrl(conn)) + inFix + path;

            var req = new HttpRequestMessage(config.method, AddQuery(config, new Uri(url)));
            // JSON is accepted unless the configuration names another type, as
            // GetServerVersionString does with text/plain.
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(config.accept ?? "application/json"));
            req.AddUserAgent();

            if (config.headers != null)
            {
                // TryAddWithoutValidation lets values such as a culture name through without the
                // typed header parser rejecting them; a header that still cannot be added is
                // skipped.
                foreach (var h in config.headers)
                    req.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }

            // Without auth no credentials or cookie are sent; with auth, a stored session wins,
            // and with no session and no user id neither header is sent.
            if (config.auth)
            {
                // A session the server handed out earlier is reused; credentials are only sent to open one.
                if (config.useSession && conn.Properties.TryGetValue(Properties.TM1.Connection.SessionID, out var sessionId) && !sessionId.IsNullOrEmpty())
                {
                    req.Headers.Add("Cookie", Properties.TM1.Connection.SessionCookieName + "=" + sessionId);
                }
                else if (!conn.UserID.IsNullOrEmpty())
                {
                    // The namespace comes from the connection property when it is set, else from
                    // the settings default; with one, the scheme is CAMNamespace over
                    // "user:password:namespace", else Basic over "user:password" (user "admin",
                    // password "pw" encodes "admin:pw").
                    string camNamespace = conn.Properties.TryGetValue(Properties.TM1.Connection.CAMNamespace, out var ns) && !ns.IsNullOrEmpty() ? ns : TM1Settings?.DefaultCAMNamespace;
                    req.Headers.Authorization = camNamespace.IsNullOrEmpty()
                        ? new AuthenticationHeaderValue("Basic", ToBase64(conn.UserID + ":" + conn.Password))
                        : new AuthenticationHeaderValue("CAMNamespace", ToBase64(conn.UserID + ":" + conn.Password + ":" + camNamespace));
                }
            }

            if (config.data != null)
            {
                // Null properties are left out of the JSON rather than sent as null, so optional
                // fields the caller did not set never reach the server; CloseConnection's bare
                // object becomes "{}".
                var json = JsonConvert.SerializeObject(config.data, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            return req;
        }

        /// <summary>
        /// The text is encoded as UTF-8 before Base64, so non-ASCII user names and passwords
        /// survive.
        /// </summary>
        private static string ToBase64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Keeps the session cookie the server sets, so later requests run in the same TM1 session.
        /// </summary>
        public override void OnAfterSendSuccessful(Connection conn, RequestConfiguration config, HttpRequestMessage req, HttpResponseMessage resp)
        {
            // A response without Set-Cookie leaves any stored session id as it is.
            if (!resp.Headers.TryGetValues("Set-Cookie", out var cookies))
                return;

            foreach (var cookie in cookies)
            {
                // Every Set-Cookie header is checked; if several carry the session cookie, the
                // last one read wins.
                var sessionId = GetCookie(cookie, Properties.TM1.Connection.SessionCookieName);
                if (!sessionId.IsNullOrEmpty())
                {
                    // The id is stored as a connection property and, once only, listed among the
                    // keys not persisted, so CreateRequest finds it on the next call.
                    conn.Properties[Properties.TM1.Connection.SessionID] = sessionId;
                    if (!conn.Properties.NonPersistedKeys.Contains(Properties.TM1.Connection.SessionID))
                        conn.Properties.NonPersistedKeys.Add(Properties.TM1.Connection.SessionID);
                }
            }
        }

        private static ErrorResponse ReadError(object errorObj, HttpRequestExceptionWithDetails ex)
        {
            // The typed error object is tried first; only when it has none is the exception's body
            // parsed as a TM1 Response, and a body that is not JSON is ignored.
            var error = (errorObj as IResponse)?.Error;
            if (error == null && !(ex?.Content).IsNullOrEmpty())
            {
                try { error = JsonConvert.DeserializeObject<Response>(ex.Content)?.Error; }
                catch (JsonException) { }
            }
            // An error object without error info counts as no error, so for example a 500 with an
            // HTML body yields null.
            return error != null && error.HasErrorInfo ? error : null;
        }

        protected override bool IsError(object errorObj, HttpRequestExceptionWithDetails ex)
        {
            // True only when TM1 error details were found in the typed object or the response
            // body.
            return ReadError(errorObj, ex) != null;
        }

        protected override Exception CreateException(object errorObj, HttpRequestExceptionWithDetails ex)
        {
            // With no TM1 error details, an ErrorResponse carrying only the exception's message is
            // built, so the thrown exception always has an error object.
            var error = ReadError(errorObj, ex) ?? new ErrorResponse { Message = ex?.Message };
            // The TM1 message is preferred; the HTTP exception's message is used only when TM1
            // gave none, and the HTTP exception is kept as the inner exception.
            return new TM1ResponseException(error.Message ?? ex?.Message, error, ex);
        }

        /// <summary>
        /// The admin host (or the TM1 server itself) as scheme://host:port/, from the connection's server.
        /// </summary>
        private static string GetServerRoot(Connection conn)
        {
            // Uses the connection's server value as typed, with no database lookup; ServerConfig
            // requests and every fallback in GetDatabaseUrl end here.
            return GetRoot(conn.Server.Value);
        }

        private static string GetRoot(string url)
        {
            url = (url ?? "").Trim();
            if (!url.Contains("://"))
                url = "http://" + url;
            url = url.TrimEnd('/');
            // A server given with the API path already on its end has that path cut, so
            // CreateRequest does not add inFix twice.
            if (url.EndsWith("/" + inFix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                url = url.Substring(0, url.Length - inFix.Length);
            return url + "/";
        }

        /// <summary>
        /// The root of the TM1 server the connection's database names: the connection's own URL property, else the
        /// HTTP port the admin host lists for that server, else (no database) the connection's server.
        /// </summary>
        private string GetDatabaseUrl(Connection conn)
        {
            // A database URL stored on the connection wins over any lookup and is normalised the
            // same way as the server.
            if (conn.Properties.TryGetValue(Properties.TM1.Connection.DatabaseUrl, out var dbUrl) && !dbUrl.IsNullOrEmpty())
                return GetRoot(dbUrl);

            string db = conn.Database?.Value;
            if (db.IsNullOrEmpty())
                return GetServerRoot(conn);

            // The key joins server root and database name, so the same database name on two admin
            // hosts is looked up separately; the factory's result, including the fallback to the
            // server root for a database the list does not name, is what later calls get for that
            // key.
            return _databaseUrls.GetOrAdd(GetServerRoot(conn) + "|" + db, key =>
            {
                // RetrieveCatalogs sends its requests with ServerConfig, so they go to the server
                // root and do not come back into this lookup.
                var server = RetrieveCatalogs(conn).FirstOrDefault(c => c["CATALOG_NAME"] == db);
                return server != null ? server[Properties.TM1.Connection.DatabaseUrl] : GetServerRoot(conn);
            });
        }

        private RequestConfiguration ServerConfig()
        {
            var config = MakeConfig(HttpMethod.Get);
            // Only the key's presence matters to CreateRequest; the "true" string is not read.
            config.customProperties[ServerUrlProp] = BoolToSchemaString(true);
            return config;
        }

        private ServerCapabilities GetCapabilities(Connection conn)
        {
            // The version string decides which entity properties later queries may select, as
            // RetrieveDimensionRows does for hierarchies.
            return ServerCapabilities.GetCapabilities(GetServerVersion(conn).ToString());
        }

        /// <summary>
        /// False here means the version is read over the REST API by GetServerVersionString instead
        /// of from a server connection.
        /// </summary>
        protected override bool UseServerConnectionForVersionString { get => false; }

        public override string GetServerVersionString(Connection Conn)
        {
            var config = MakeConfig(HttpMethod.Get);
            // The $value segment returns the bare value, so text/plain is asked for and
            // surrounding whitespace trimmed.
            config.accept = "text/plain";
            return StringRequest(Conn, "Configuration/ProductVersion/$value", config).Trim();
        }

        #endregion

        #region Connections and sessions

        protected override object CreateConnectionObject(Connection Conn, SessionHandling sessionHandling)
        {
            // Every call is a plain HTTP request; there is no connection object to hold.
            throw new NotSupportedException();
        }

        protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
        {
            // Sessions live on the connections themselves (the session cookie); CloseConnection ends them.
        }

        /// <summary>
        /// Ends the connection's TM1 session on the server, unless sessions are kept.
        /// </summary>
        protected override void CloseConnection(Connection Conn, bool keepSessions)
        {
            // Nothing is sent when sessions are to be kept or when the connection never received a
            // session id.
            if (keepSessions || !Conn.Properties.ContainsKey(Properties.TM1.Connection.SessionID))
                return;

            try
            {
                // The empty object is serialised as "{}", so the POST carries a JSON body.
                SendRequest(Conn, "ActiveSession/tm1.Close", MakeConfig(HttpMethod.Post, new object()));
            }
            catch (Exception ex)
            {
                // A failed close is only logged; the id is still removed below, so the next
                // request signs in afresh.
                _logger.Warning(ex, "Closing the TM1 session failed");
            }
            Conn.Properties.Remove(Properties.TM1.Connection.SessionID);
        }

        /// <summary>
        /// A TM1 session that has timed out answers 401: the session is dropped and the request sent again with the
        /// credentials, which opens a new one.
        /// </summary>
        protected override bool ShouldRetryCommandImpl(Connection Conn, Exception ex, out bool closeConnections)
        {
            // Only a 401 on a connection that holds a session id triggers this; a 401 without a
            // session goes to the base rule, because resending the same credentials would not
            // help.
            if (Conn.Properties.ContainsKey(Properties.TM1.Connection.SessionID) &&
                ex.FindException<HttpRequestExceptionWithDetails>(hex => hex.StatusCode == HttpStatusCode.Unauthorized) != null)
            {
                // With the id gone, CreateRequest falls back to sending credentials on the retry,
                // and the server's reply sets a new session cookie.
                Conn.Properties.Remove(Properties.TM1.Connection.SessionID);
                closeConnections = false;
                return true;
            }
            return base.ShouldRetryCommandImpl(Conn, ex, out closeConnections);
        }

        protected override void InitSession(Connection Conn, string key)
        {
            // The clone keeps the original connection's session and security caches alive for the session's calculations.
            m_Sessions[key] = SessionConnection.CreateClone(Conn.Id.ToString() + ":" + Conn.SessionID, Conn);
        }

        protected override void DoExecuteWritebackAsync(object args)
        {
            var ar = (AsyncMdxResult)args;
            try
            {
                // Statements run one after another; the first that throws stops the rest and its
                // exception is handed to the result.
                foreach (var mdx in ar.Mdx)
                    ExecuteNonQuery(ar.Connection, mdx);
                ar.SetAsCompleted(null, false);
            }
            catch (Exception ex)
            {
                ar.SetAsCompleted(ex, false);
            }
        }

        protected override void ExecuteDataReader(Connection Conn, string Mdx, Action<IDataReader> action)
        {
            // The REST API returns cellsets, not rowsets a data reader could walk.
            throw new NotSupportedException();
        }

        #endregion

        #region Names and captions

        /// <summary>
        /// The last part of an MDX unique name, unescaped: [Region].[Region].[North ]]East] gives "North ]East".
        /// </summary>
        private static string GetNameFromUniqueName(string uniqueName)
        {
            // Null, empty, or a name not ending in "]" comes back unchanged.
            if (uniqueName.IsNullOrEmpty() || !uniqueName.EndsWith("]"))
                return uniqueName;

            // The scan starts just inside the closing bracket and walks back; a doubled "]]" is
            // skipped as one escaped bracket, so only a lone "[" stops it.
            int i = uniqueName.Length - 2;
            while (i >= 0)
            {
                if (uniqueName[i] == '[')
                    break;
                if (uniqueName[i] == ']' && i > 0 && uniqueName[i - 1] == ']')
                    i--;
                i--;
            }
            // If no "[" is found i ends at -1 and everything before the last bracket is taken:
            // "Total]" gives "Total".
            return uniqueName.Substring(i + 1, uniqueName.Length - i - 2).Replace("]]", "]");
        }

        private static string GetUniqueName(NamedObject obj)
        {
            // Object kinds not listed give null, which GetNameFromUniqueName returns unchanged.
            switch (obj)
            {
                case Dimension d: return d.UniqueName;
                case Hierarchy h: return h.UniqueName;
                case Level l: return l.UniqueName;
                case Subset s: return s.UniqueName;
                case Member m: return m.UniqueName;
                case Element e: return e.UniqueName;
                default: return null;
            }
        }

        /// <summary>
        /// The caption (the Caption attribute), else the name; objects read without their name fall back to the last
        /// part of their unique name.
        /// </summary>
        internal static string GetCaption(Connection conn, NamedObject obj)
        {
            // With no Caption, the last part of the unique name is used; an object of a type
            // GetUniqueName does not know then gets a null caption.
            return obj.Caption ?? GetNameFromUniqueName(GetUniqueName(obj));
        }

        /// <summary>
        /// TM1's control objects (names starting with '}') and invisible hierarchies are hidden unless the connection
        /// shows hidden objects.
        /// </summary>
        private bool Hidden(Connection conn, NamedObject obj)
        {
            // Showing hidden objects overrides both hiding rules below.
            if (conn.Properties.TryGetValue(Properties.Connection.ShowHiddenObjects, out var show) && SchemaStringToBool(show))
                return false;
            // Only an explicit Visible of false hides a hierarchy; an unset value counts as
            // visible.
            if (obj is Hierarchy hier && hier.Visible == false)
                return true;
            // An object read without its name is judged by the last part of its unique name.
            var name = obj.Name ?? GetNameFromUniqueName(GetUniqueName(obj));
            return name != null && name.StartsWith("}", StringComparison.Ordinal);
        }

        /// <summary>
        /// A cube is localised when localisation is on and one of its dimensions has localised element attributes.
        /// </summary>
        private bool IsCubeLocalized(Connection conn)
        {
            // Reads the flag RetrieveCubes stored in the cube's row, so it needs the cube rowset;
            // localisation set to false in the settings wins over the flag.
            return TM1Settings?.Localize != false && SchemaStringToBool(GetCubeProp(conn, Properties.TM1.Cube.Localized));
        }

        private bool IsHierarchyLocalized(Connection conn, string hierarchy)
        {
            if (TM1Settings?.Localize == false)
                return false;
            // The hierarchy's dimension is found first, then the flag RetrieveDimensionRows stored
            // in that dimension's row.
            var dim = GetHierProp(conn, hierarchy, "DIMENSION_UNIQUE_NAME");
            return SchemaStringToBool(GetDimProp(conn, dim, Properties.TM1.Dimension.Localized));
        }

        private static DataTypes ValueTypeToDataType(string valueType)
        {
            // Only "Numeric", in any letter case, is numeric; every other value, null included, is
            // treated as a string.
            return string.Equals(valueType, "Numeric", StringComparison.OrdinalIgnoreCase) ? DataTypes.Numeric : DataTypes.String;
        }

        #endregion

        #region Metadata rowsets

        /// <summary>
        /// The OData "value" array, as returned when a hierarchy's ElementAttributes collection is
        /// read.
        /// </summary>
        private class AttributeDefinitions : Response
        {
            [JsonProperty("value")]
            public AttributeDefinition[] Attributes { get; set; }
        }

        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            // Each schema GUID is routed to its own reader; a GUID not listed, or a Members
            // request with none of the restrictions below, ends in NotSupportedException.
            if (Schema == Schemas.Catalogs)
                return RetrieveCatalogs(Conn);
            if (Schema == Schemas.Cubes)
                return RetrieveCubes(Conn);
            if (Schema == Schemas.Dimensions)
                return RetrieveDimensionRows(Conn, Schemas.Dimensions);
            if (Schema == Schemas.Hierarchies)
                return RetrieveDimensionRows(Conn, Schemas.Hierarchies);
            if (Schema == Schemas.Levels)
                return RetrieveDimensionRows(Conn, Schemas.Levels);
            if (Schema == Schemas.MemberProperties)
                return RetrieveDimensionRows(Conn, Schemas.MemberProperties);
            if (Schema == Schemas.Measures)
                return RetrieveMeasures(Conn);
            // Server-defined and session-defined named sets are returned together, server sets
            // first.
            if (Schema == Schemas.Sets)
                return RetrieveServerNamedSets(Conn).Concat(RetrieveSessionNamedSets(Conn)).ToList();
            if (Schema == Schemas.Views)
                return RetrieveViews(Conn);
            if (Schema == Schemas.Actions)
                return RetrieveActions(Conn, Restrictions);
            if (Schema == Properties.ExecutableScript.SchemaGuid)
                return RetrieveProcesses(Conn);
            if (Schema == Properties.Sandbox.SchemaGuid)
                return RetrieveSandboxes(Conn);
            if (Schema == AllHierarchiesSchemaGuid)
                return RetrieveAllHierarchiesForDatabase(Conn);
            if (Schema == Schemas.Alias)
            {
                // The alias to resolve is taken from restriction index 4; an unresolved alias
                // yields an empty rowset rather than null.
                var row = RetrieveMemberFromAlias(Conn, (string)Restrictions[4]);
                return row == null ? new List<Dictionary<string, string>>() : new List<Dictionary<string, string>> { row };
            }
            if (Schema == Schemas.Members)
            {
                // A member name (index 8) wins over a level (index 5), which wins over the whole
                // hierarchy (index 4).
                string hier = Restrictions.Length > 4 ? Restrictions[4] as string : null;
                if (Restrictions.Length > 8 && Restrictions[8] is string memberName)
                    return GetMembersExec(Conn, new ReportDefinition.MemberSelection(new ReportDefinition.Member { UniqueName = memberName }), hier, null, null);
                if (Restrictions.Length > 5 && Restrictions[5] is string level)
                    return GetLevelMembersImpl(Conn, level);
                if (hier != null)
                    return GetMembersExec(Conn, new ReportDefinition.MemberSelection(new ReportDefinition.HierarchyMembers()), hier, null, null);
            }

            throw new NotSupportedException();
        }

        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions)
        {
            // There is no XMLA discover behind the REST API.
            throw new NotSupportedException();
        }

        /// <summary>
        /// The TM1 servers the admin host lists; a connection that points at one TM1 server gets that server alone.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveCatalogs(Connection conn)
        {
            var rows = new List<Dictionary<string, string>>();
            Server[] servers;
            try
            {
                // Asked of the server root; a host that is itself a TM1 server answers 404 here,
                // which the filter below catches, while any other failure propagates.
                servers = JsonRequest<ServersResponse>(conn, "Servers", ServerConfig()).Servers;
            }
            catch (HttpRequestExceptionWithDetails ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // The single row describes the server the connection points at, and its database
                // URL is that server's own root.
                var config = JsonRequest<ConfigurationResponse>(conn, "Configuration", ServerConfig());
                var row = CreateMetadataDictionary();
                row["CATALOG_NAME"] = config.ServerName;
                row[Properties.TM1.Catalog.ProductVersion] = config.ProductVersion;
                row[Properties.TM1.Catalog.HTTPPortNumber] = config.HTTPPortNumber.ToString(CultureInfo.InvariantCulture);
                row[Properties.TM1.Connection.DatabaseUrl] = GetServerRoot(conn);
                rows.Add(row);
                return rows;
            }

            // A connection property overrides the settings; with neither, the server name from the
            // connection is used as host.
            bool useServerAsHost = conn.Properties.TryGetValue(Properties.TM1.Connection.UseServerAsHost, out var useHost)
                ? SchemaStringToBool(useHost)
                : TM1Settings?.UseServerAsHost ?? true;
            var serverUri = new Uri(GetServerRoot(conn));

            foreach (var server in servers)
            {
                var row = CreateMetadataDictionary();
                row["CATALOG_NAME"] = server.Name;
                row["DESCRIPTION"] = null;
                row[Properties.TM1.Catalog.ProductVersion] = server.ProductVersion;
                row[Properties.TM1.Catalog.PortNumber] = server.PortNumber.ToString(CultureInfo.InvariantCulture);
                row[Properties.TM1.Catalog.ClientMessagePortNumber] = server.ClientMessagePortNumber.ToString(CultureInfo.InvariantCulture);
                row[Properties.TM1.Catalog.HTTPPortNumber] = server.HTTPPortNumber.ToString(CultureInfo.InvariantCulture);
                row[Properties.TM1.Catalog.UsingSSL] = BoolToSchemaString(server.UsingSSL);
                row[Properties.TM1.Catalog.SecurityPackageName] = server.SecurityPackageName;
                row[Properties.TM1.Catalog.ServicePrincipalName] = server.ServicePrincipalName;
                row[Properties.TM1.Catalog.IntegratedSecurityMode] = server.IntegratedSecurityMode;
                row[Properties.TM1.Catalog.ClientCAMURI] = server.ClientCAMURI;
                row[Properties.TM1.Catalog.ClientPingCAMPassport] = server.ClientPingCAMPassport.ToString(CultureInfo.InvariantCulture);
                row[Properties.TM1.Catalog.IPAddress] = server.IPAddress;
                row[Properties.TM1.Catalog.IPv6Address] = server.IPv6Address;
                row[Properties.TM1.Catalog.AcceptingClients] = BoolToSchemaString(server.AcceptingClients);

                string host = useServerAsHost || server.IPAddress.IsNullOrEmpty() ? serverUri.Host : server.IPAddress;
                row[Properties.TM1.Connection.DatabaseUrl] = (server.UsingSSL ? "https" : "http") + "://" + host + ":" + server.HTTPPortNumber.ToString(CultureInfo.InvariantCulture) + "/";
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Dimensions whose element attributes are localised: TM1 keeps their translations in a control cube named
        /// }LocalizedElementAttributes_ and the dimension name.
        /// </summary>
        private HashSet<string> GetLocalizedDimensions(Connection conn)
        {
            const string prefix = "}LocalizedElementAttributes_";
            var cubes = JsonRequest<CubesResponse>(conn, "Cubes?$select=Name").Cubes;
            // The dimension name is what follows the prefix, so a cube named
            // "}LocalizedElementAttributes_Region" marks "Region".
            return new HashSet<string>(cubes.Where(c => c.Name.StartsWith(prefix, StringComparison.Ordinal)).Select(c => c.Name.Substring(prefix.Length)));
        }

        private List<Dictionary<string, string>> RetrieveCubes(Connection conn)
        {
            // Costs one extra request listing every cube's name before the detailed cube query.
            var localized = GetLocalizedDimensions(conn);
            var cubes = JsonRequest<CubesResponse>(conn, "Cubes?$select=Name,LastSchemaUpdate,LastDataUpdate,Attributes/Caption&$expand=Dimensions($select=Name)").Cubes;
            var rows = new List<Dictionary<string, string>>();
            foreach (var cube in cubes)
            {
                // Control cubes, whose names start with '}', are dropped here unless hidden
                // objects are shown.
                if (Hidden(conn, cube))
                    continue;
                var row = CreateMetadataDictionary();
                row["CATALOG_NAME"] = conn.Database.Value;
                row["CUBE_NAME"] = cube.Name;
                row["CUBE_CAPTION"] = GetCaption(conn, cube);
                row["CUBE_TYPE"] = "CUBE";
                row["LAST_SCHEMA_UPDATE"] = cube.LastSchemaUpdate;
                row["LAST_DATA_UPDATE"] = cube.LastDataUpdate;
                row["DESCRIPTION"] = null;
                // A cube returned without its dimension list is marked not localised.
                row[Properties.TM1.Cube.Localized] = BoolToSchemaString(cube.Dimensions?.Any(d => localized.Contains(d.Name)) == true);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Reads the cube's dimensions with their hierarchies, levels and element attributes in one request and turns
        /// them into the rows of the schema asked for. By TM1's convention the cube's last dimension holds the measures.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveDimensionRows(Connection conn, Guid schema)
        {
            var capabilities = GetCapabilities(conn);
            string cube = conn.Cube.Value;
            // With a cube set, only that cube's dimensions are read, in cube order; without one,
            // all the database's dimensions are read and none is treated as the measure dimension.
            string path = (cube.IsNullOrEmpty() ? "" : new CubeReference(cube).GetReferencePath() + "/") +
                "Dimensions?$select=Name,UniqueName,Attributes/Caption" +
                "&$expand=Hierarchies($select=" + capabilities.GetEntityProperties("Hierarchy", "Name", "UniqueName", "Cardinality", "Structure", "Visible") + ",Attributes/Caption" +
                ";$expand=DefaultMember($select=UniqueName),Levels($select=Name,UniqueName,Number,Cardinality,Attributes/Caption),ElementAttributes)";
            var dims = JsonRequest<DimensionsResponse>(conn, path).Dimensions;
            // The localised set is fetched only for the dimension schema, the only branch that
            // reads it.
            var localized = schema == Schemas.Dimensions ? GetLocalizedDimensions(conn) : null;

            var rows = new List<Dictionary<string, string>>();
            for (int d = 0; d < dims.Length; d++)
            {
                var dim = dims[d];
                if (Hidden(conn, dim))
                    continue;
                // The last dimension of a cube gets type "2" (measure) and every other one "3"; d
                // counts hidden dimensions too, so ordinals can skip numbers where a dimension was
                // hidden.
                string dimType = !cube.IsNullOrEmpty() && d == dims.Length - 1 ? "2" : "3";
                // Hidden hierarchies are removed before numbering, so hierarchy ordinals count
                // only the visible ones.
                var hiers = (dim.Hierarchies ?? new Hierarchy[0]).Where(h => !Hidden(conn, h)).ToArray();
                // The hierarchy named like its dimension is the default, else the first visible
                // one; with none left, cardinality is reported as 0 and the default hierarchy as
                // null.
                var defaultHier = hiers.FirstOrDefault(h => h.Name == dim.Name) ?? hiers.FirstOrDefault();

                if (schema == Schemas.Dimensions)
                {
                    var row = CreateDimensionRow(conn, dim);
                    row["DIMENSION_NAME"] = dim.Name;
                    row["DIMENSION_CAPTION"] = GetCaption(conn, dim);
                    row["DIMENSION_ORDINAL"] = d.ToString(CultureInfo.InvariantCulture);
                    row["DIMENSION_TYPE"] = dimType;
                    row["DIMENSION_CARDINALITY"] = (defaultHier?.Cardinality ?? 0).ToString(CultureInfo.InvariantCulture);
                    row["DEFAULT_HIERARCHY"] = defaultHier?.UniqueName;
                    row["DIMENSION_IS_VISIBLE"] = BoolToSchemaString(true);
                    row[Properties.TM1.Dimension.Localized] = BoolToSchemaString(localized.Contains(dim.Name));
                    rows.Add(row);
                    continue;
                }

                for (int h = 0; h < hiers.Length; h++)
                {
                    var hier = hiers[h];
                    if (schema == Schemas.Hierarchies)
                    {
                        var row = CreateDimensionRow(conn, dim);
                        row["HIERARCHY_NAME"] = hier.Name;
                        row["HIERARCHY_UNIQUE_NAME"] = hier.UniqueName;
                        row["HIERARCHY_CAPTION"] = GetCaption(conn, hier);
                        row["HIERARCHY_ORDINAL"] = h.ToString(CultureInfo.InvariantCulture);
                        row["HIERARCHY_CARDINALITY"] = hier.Cardinality.ToString(CultureInfo.InvariantCulture);
                        // As in Hidden, only an explicit false counts as invisible.
                        row["HIERARCHY_IS_VISIBLE"] = BoolToSchemaString(hier.Visible != false);
                        row["DIMENSION_TYPE"] = dimType;
                        row["DEFAULT_MEMBER"] = hier.DefaultMember?.UniqueName;
                        row["ALL_MEMBER"] = null;
                        row["STRUCTURE"] = hier.Structure.ToString(CultureInfo.InvariantCulture);
                        row[Properties.TM1.Hierarchy.DefaultAlias] = null;
                        rows.Add(row);
                    }
                    else if (schema == Schemas.Levels)
                    {
                        var levels = hier.Levels ?? new Level[0];
                        foreach (var level in levels)
                        {
                            var row = CreateDimensionRow(conn, dim);
                            row["HIERARCHY_UNIQUE_NAME"] = hier.UniqueName;
                            row["LEVEL_NAME"] = level.Name;
                            row["LEVEL_UNIQUE_NAME"] = level.UniqueName;
                            row["LEVEL_CAPTION"] = GetCaption(conn, level);
                            row["LEVEL_NUMBER"] = level.Number.ToString(CultureInfo.InvariantCulture);
                            row["LEVEL_CARDINALITY"] = level.Cardinality.ToString(CultureInfo.InvariantCulture);
                            row["LEVEL_TYPE"] = "0";
                            // TM1 counts levels from the leaves up.
                            row[Properties.TM1.Level.Number] = (levels.Length - (level.Number + 1)).ToString(CultureInfo.InvariantCulture);
                            rows.Add(row);
                        }
                    }
                    else
                    {
                        foreach (var attr in hier.ElementAttributes ?? new AttributeDefinition[0])
                        {
                            var row = CreateDimensionRow(conn, dim);
                            // Numeric attributes get data type 5 and all others, aliases included,
                            // 130.
                            bool numeric = attr.Type == AttributeDefinition.AttributeTypes.Numeric;
                            row["HIERARCHY_UNIQUE_NAME"] = hier.UniqueName;
                            // The attributes hold for every level, so they are listed against the hierarchy.
                            row["LEVEL_UNIQUE_NAME"] = hier.UniqueName;
                            row["PROPERTY_NAME"] = attr.Name;
                            row["PROPERTY_CAPTION"] = attr.Name;
                            row["PROPERTY_TYPE"] = "1";
                            row["DATA_TYPE"] = numeric ? "5" : "130";
                            row["PROPERTY_CONTENT_TYPE"] = "0";
                            row["PROPERTY_ORIGIN"] = "1";
                            // Control attributes, whose names start with '}', are listed but
                            // marked invisible rather than left out.
                            row["PROPERTY_IS_VISIBLE"] = BoolToSchemaString(!attr.Name.StartsWith("}", StringComparison.Ordinal));
                            // Numeric is checked first, then alias; anything else is stored as
                            // symbolic, the only kind searchable with string functions.
                            row[Properties.TM1.MemberProperty.Type] = ((int)(numeric ? MDPROP_MEMBER.MDPROP_NUMERIC : attr.Type == AttributeDefinition.AttributeTypes.Alias ? MDPROP_MEMBER.MDPROP_ALIAS : MDPROP_MEMBER.MDPROP_SYMBOLIC)).ToString(CultureInfo.InvariantCulture);
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Starts each dimension-based row with the columns every such row shares; the cube name is
        /// whatever the connection holds and may be empty when dimensions were read without a cube.
        /// </summary>
        private Dictionary<string, string> CreateDimensionRow(Connection conn, Dimension dim)
        {
            var row = CreateMetadataDictionary();
            row["CATALOG_NAME"] = conn.Database.Value;
            row["CUBE_NAME"] = conn.Cube.Value;
            row["DIMENSION_UNIQUE_NAME"] = dim.UniqueName;
            return row;
        }

        #endregion

        #region Cube definition changes

        /// <summary>
        /// A new member of the level's hierarchy can carry every element attribute of that hierarchy.
        /// </summary>
        public CreateMemberParameters GetCreateMemberParameters(Connection Conn, string LevelUniqueName)
        {
            // The level's hierarchy comes from the level rowset, and the attributes from one
            // request on that hierarchy; a missing list is treated as empty.
            string hierUN = GetLevelProp(Conn, LevelUniqueName, "HIERARCHY_UNIQUE_NAME");
            var path = CreateHierarchyReference(Conn, hierUN).GetReferencePath() + "/ElementAttributes";
            var attrs = JsonRequest<AttributeDefinitions>(Conn, path).Attributes ?? new AttributeDefinition[0];

            var ret = new CreateMemberParameters();
            // Control attributes, whose names start with '}', are not offered; an alias becomes a
            // string attribute because only numeric attributes map to Numeric.
            foreach (var attr in attrs.Where(a => !a.Name.StartsWith("}", StringComparison.Ordinal)))
            {
                var type = attr.Type == AttributeDefinition.AttributeTypes.Numeric ? DataTypes.Numeric : DataTypes.String;
                ret.Attributes.Add(new CreateMemberAttribute(attr.Name, attr.Name, true, type, hierUN, LevelUniqueName, Conn));
            }
            return ret;
        }

        public void DeleteMember(Connection Conn, string Member)
        {
            // The member cache is cleared only after the DELETE succeeds, so the next member read
            // fetches fresh data; a failed request throws before the clear and the cache stays as
            // it was.
            var path = CreateElementReference(Conn, Member).GetReferencePath();
            JsonRequest<Response>(Conn, path, MakeConfig(HttpMethod.Delete));
            _UserCache.Clear(Conn, Schemas.Members, GetCachePolicy(Conn, Schemas.Members));
        }

        /// <summary>
        /// Removes the member from its parent (the edge), leaving the element itself in the hierarchy.
        /// </summary>
        private void DeleteEdge(Connection Conn, string UniqueName)
        {
            // Same order as DeleteMember: DELETE first, then clear the member cache so the changed
            // parent-child structure is read again.
            var path = CreateEdgeReference(Conn, UniqueName).GetReferencePath();
            JsonRequest<Response>(Conn, path, MakeConfig(HttpMethod.Delete));
            _UserCache.Clear(Conn, Schemas.Members, GetCachePolicy(Conn, Schemas.Members));
        }

        /// <summary>
        /// Turns "before/after RelativeTo" into the parent to insert under and the sibling to insert before (null: at
        /// the end); with no RelativeTo the member goes at the end of the top level.
        /// </summary>
        private void ConvertPositionFromRelativeToParent(Connection Conn, string Hierarchy, string RelativeTo, bool InsertBefore, out string Parent, out string Before)
        {
            // Both nulls mean "append at the end of the top level", which is also the answer when
            // RelativeTo is null or empty.
            Parent = null;
            Before = null;
            if (RelativeTo.IsNullOrEmpty())
                return;

            Parent = GetMemberProp(Conn, RelativeTo, "PARENT_UNIQUE_NAME");
            // A top-level RelativeTo has no parent, so the new member goes into the top level next
            // to it.
            if (Parent.IsNullOrEmpty())
                Parent = null;

            if (InsertBefore)
            {
                // Inserting before a member needs no sibling lookup: that member itself is the
                // anchor.
                Before = RelativeTo;
                return;
            }

            // Example: with siblings A, B, C, inserting after B gives Before = C, while after C,
            // or after a member not in the list, Before stays null and the member goes at the end.
            var siblings = Parent != null ? GetMemberChildren(Conn, Parent) : GetLevelMembers(Conn, Hierarchy, 0);
            int idx = siblings.FindIndex(s => s["MEMBER_UNIQUE_NAME"] == RelativeTo);
            if (idx >= 0 && idx + 1 < siblings.Count)
                Before = siblings[idx + 1]["MEMBER_UNIQUE_NAME"];
        }

        #endregion
    }
}
