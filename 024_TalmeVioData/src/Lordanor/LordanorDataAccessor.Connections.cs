/*
 * Implements the connection and metadata side of a data accessor that talks to a tenant-aware HTTP
 * JSON API. CreateRequest builds every outgoing request: it picks the base URL, adds culture,
 * tenant, log and authentication headers, and encodes the body. The server version and cached
 * feature flags decide which optional capabilities a connection reports. OLAP schema requests are
 * routed to catalog, cube, dimension and member builders, which fill metadata dictionaries from
 * JSON responses. Tenant web API URL and challenger status are fetched once from catalog
 * properties and cached on the connection as non-persisted keys, and relational SQL queries run
 * through ExecuteQueryRelational.
 */
namespace TalmeVio.Data.Lordanor
{
    using GraphQL;
    using GraphQL.Client.Http;
    using GraphQL.Client.Serializer.Newtonsoft;
    using Microsoft.IdentityModel.Tokens;
    using Newtonsoft.Json;
    using Serilog;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.RegularExpressions;
    using TalmeVio.Collections;
    using TalmeVio.Data.Access;
    using TalmeVio.Data.Dorrilia;
    using TalmeVio.Data.AnalysisServices;
    using TalmeVio.Data.Mdx;
    using TalmeVio.Data.Relational;
    using TalmeVio.Identity;
    using TalmeVio.Resources;
    using MetadataException = TalmeVio.Data.Access.MetadataException;
    /// <summary>
    /// The Accessor for connecting to Lordanor systems.
    /// </summary>
    public partial class LordanorDataAccessor : 
        HttpJsonDataAccessorBase,
        IMdqDataAccessor<MemberInfo, int>,
        IRelationalAccessor
    {
        /// <summary>
        /// SQL queries are run to completion into a DataTable, and only then are its rows handed to
        /// the handler. Any other query type goes to the base implementation.
        /// </summary>
        public override void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
        {
            if (Query is SqlQuery sqlQuery)
            {
                var dt = ResolveParametersAndExecuteQuery(sqlQuery);

                ExecuteDataTable(dt, Handler);
            }
            else
                base.ExecuteQueryReader(Query, Handler);
        }

        /// <summary>
        /// Parameter values are put into the command text first, so the relational call receives
        /// plain SQL for the query's own connection and data source.
        /// </summary>
        private DataTable ResolveParametersAndExecuteQuery(SqlQuery query)
        {
            string sql = GetCommandText(query);

            return ExecuteQueryRelational(query.Connection, query.Datasource, sql);
        }

        /// <summary>
        /// Reports PostgreSQL for every connection, whatever the connection holds, so SQL
        /// generation and parameter substitution use that dialect.
        /// </summary>
        public override RelationalConnection GetRelationalConnection(Connection conn)
        {
            return new RelationalConnection
            {
                Type = RelationalConnectionType.PostgreSQL
            };
        }

        /// <summary>
        /// The base gets null for its three optional arguments. The analysis accessor is cast
        /// explicitly, so passing any type other than DorriliaDataAccessor throws
        /// InvalidCastException at construction. The HTTP client is created before anything else
        /// can send a request.
        /// </summary>
        public LordanorDataAccessor(CultureInfo currentCulture, IDataAccessor anaAccessor)
            : base(currentCulture, null, null, null) 
        {
            this.CreateHttpClient();
            this._anaAccessor = (DorriliaDataAccessor)anaAccessor;

        }

        public override QueryTypes GetUsableQueryTypes(Connection Conn)
        {
            return QueryTypes.Sql | QueryTypes.Mdx;
        }

        /// <summary>
        /// A null configuration becomes RequestConfiguration.Default, so later code such as GetUrl
        /// and CreateRequest can read config fields without null checks.
        /// </summary>
        protected override RequestConfiguration CheckConfig(RequestConfiguration config)
        {
            return config ?? RequestConfiguration.Default;
        }

        /// <summary>
        /// The schema comes from actually running the SQL query and reading its result's schema
        /// table, so asking for columns costs a full query execution.
        /// </summary>
        public override RowsetSchema GetColumns(ITableQuery Query)
        {
            if (Query is SqlQuery sqlQuery)
            {
                var reader = new DataTableReader(ResolveParametersAndExecuteQuery(sqlQuery));

                return RowsetSchema.FromSchemaTable(reader.GetSchemaTable());
            }
            else
                return base.GetColumns(Query); 
        }

        /// <summary>
        /// The server URL is used when the custom property asks for it or when the connection has
        /// no database (tenant). Otherwise the tenant's own web API URL is used. For example, an
        /// empty Database joined with path "version" gives the server URL combined with "version".
        /// </summary>
        string GetUrl(Connection conn, string path, RequestConfiguration config)
        {
            string baseUrl;
            string useServerUrlStr = null;

            // bool.Parse accepts only "True" or "False" in any letter case and throws
            // FormatException for other text. The ?? false treats missing customProperties as "not
            // requested".
            if ((config.customProperties?.TryGetValue(RequestPropUseServerUrl, out useServerUrlStr) ?? false) && bool.Parse(useServerUrlStr) ||
                conn.Database.Value.IsNullOrEmpty())
                baseUrl = conn.Server.Value;
            else
                baseUrl = GetDatabaseUrl(conn);

            return CombineUrls(baseUrl, path);
        }

        /// <summary>
        /// The first call per connection reads WEB_API_URL from the tenant's catalog properties. It
        /// stores the value under XL3_WEB_API_URL and marks that key non-persisted, so later calls
        /// skip the lookup but the value is not saved with the connection.
        /// </summary>
        private string GetDatabaseUrl(Connection conn)
        {
            if (!conn.Properties.TryGetValue("XL3_WEB_API_URL", out var apiUrl))
            {
                apiUrl = GetCatalogProps(conn)["WEB_API_URL"];

                conn.Properties["XL3_WEB_API_URL"] = apiUrl;
                conn.Properties.NonPersistedKeys.Add("XL3_WEB_API_URL");
            }

            return apiUrl;
        }

        /// <summary>
        /// An optional value inserted as an HTTP header "LogId". Some external APIs may log this value.
        /// </summary>
        public static string LogId { get ; set ; }

        /// <summary>
        /// An explicit XL3_LORDANOR_CULTURE connection property wins over the accessor's current
        /// culture. The result feeds both language headers in CreateRequest.
        /// </summary>
        private string GetCultureForConn(Connection conn)
        {
            if (conn.Properties.ContainsKey("XL3_LORDANOR_CULTURE"))
                return conn.Properties["XL3_LORDANOR_CULTURE"];
            else
                return base.CurrentCulture.Name; 
        }

        protected override HttpRequestMessage CreateRequest(Connection conn, string path, RequestConfiguration config)
        {
            string baseUrl = GetUrl(conn, path, config);

            // GetUrl already includes the path, so the URI is absolute; new Uri throws
            // UriFormatException if the combined text is not a valid URI.
            var req = new HttpRequestMessage { RequestUri = new Uri(baseUrl) };
            var acceptMime = "application/json";
            req.Headers.Add("Accept", acceptMime);
            req.Headers.Add("Accept-Encoding", "gzip, deflate");
            // The same culture is sent twice, as a custom Language header and as standard
            // Accept-Language.
            req.Headers.Add("Language", GetCultureForConn(conn));
            req.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(GetCultureForConn(conn)));

            req.AddUserAgent();

            // The tenant header is only sent when a database is set. Server-level requests such as
            // the tenant list therefore go without it.
            if (!conn.Database.Value.IsNullOrEmpty())
            {
                req.Headers.Add("Tenant", conn.Database.Value);
            }

            if (!LogId.IsNullOrEmpty())
            {
                req.Headers.Add("LogId", LogId);
            }

            // The challenger cookie is only added to authenticated requests. IsChallenger may
            // itself trigger a catalog lookup the first time.
            if (config.auth && IsChallenger(conn))
            {
                req.Headers.Add("Cookie", "x-tenant-isfcrchallenger=true");
            }

            // Caller headers are added after the defaults and with Add, so they add values rather
            // than replace headers already set above.
            if (config.headers != null)
            {
                foreach (var h in config.headers)
                {
                    req.Headers.Add(h.Key, h.Value);
                }
            }

            if (config.auth)
            {
                // Because of short-circuiting, when TryGetImpersonator succeeds the service
                // provider is not asked. If that impersonator is neither impersonating nor using
                // API-token access, the bearer token path is used instead.
                if ((TryGetImpersonator(out var impersonator) ||
                     ServiceProvider.Current.TryGetInstance(out impersonator)) &&
                    (impersonator.IsImpersonating || impersonator.IsAPITokenAccess))
                {
                    _logger.Verbose("ConfigureRequest to Impersonate");
                    impersonator.ConfigureRequest(req);
                }
                else if (conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var token))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            
            req.Method = config.method; 

            if (config.data != null)
            {
                // Key/value pair sequences are sent as form-urlencoded content; any other object
                // is serialized to JSON.
                if (config.data is IEnumerable<KeyValuePair<string, string>> dataEnum)
                    req.Content = new FormUrlEncodedContent(dataEnum);
                else
                {
                    var json = JsonConvert.SerializeObject(config.data);

                    req.Content = new StringContent(json);
                    // StringContent sets a text/plain content type by default, so it is removed
                    // before application/json is added; without the removal the header would carry
                    // both values.
                    req.Content.Headers.Remove("Content-Type");
                    req.Content.Headers.Add("Content-Type", "application/json");
                }
                
            }

            return req;
        }

        /// <summary>
        /// With no tenant this is false without any lookup. Otherwise the first call copies
        /// IS_FCR_CHALLENGER from the catalog properties onto the connection as a non-persisted
        /// key, and later calls read the cached schema string.
        /// </summary>
        private bool IsChallenger(Connection conn)
        {
            if (conn.Database.Value.IsNullOrEmpty())
                return false;

            bool challenger;
            if (!conn.Properties.TryGetValue("IS_FCR_CHALLENGER", out var isChallenger))
            {
                var props = GetCatalogProps(conn);
                challenger = SchemaStringToBool(conn.Properties["IS_FCR_CHALLENGER"] = props["IS_FCR_CHALLENGER"]);
                conn.Properties.NonPersistedKeys.Add("IS_FCR_CHALLENGER");
            }
            else
                challenger = SchemaStringToBool(isChallenger);

            return challenger; 
        }

        public override void OnAfterSendSuccessful(Connection conn, RequestConfiguration config, HttpRequestMessage req, HttpResponseMessage resp)
        {
        }

        /// <summary>
        /// Recognizes an error in this order: an ErrorInfo object, an ExceptionInfo object, then
        /// the response JSON parsed as ErrorMessage (needs error), ErrorInfo (needs message) and
        /// ExceptionInfo (needs message). Parse failures in each step are swallowed and the next
        /// shape is tried.
        /// </summary>
        private static bool TryGetError(object errorObj, string json, out ErrorInfo error)
        {
            ErrorInfo ExToErr(ExceptionInfo theEx) => new ErrorInfo { message = theEx.message, error = theEx};
            ErrorInfo MsgToErr(ErrorMessage theMsg) => new ErrorInfo { message = theMsg.error};

            if (errorObj is ErrorInfo theError)
            {
                error = theError;
                return true;
            }

            if (errorObj is ExceptionInfo theEx)
            {
                error = ExToErr(theEx);
                return true;
            }

            // Without a response body only the object checks above can succeed.
            if (!json.IsNullOrEmpty())
            {
                try
                {
                    var msgError = JsonConvert.DeserializeObject<ErrorMessage>(json);
                    if (msgError.error != null)
                    {
                        error = MsgToErr(msgError);
                        return true;
                    }
                }
                catch
                {
                }

                try
                {
                    // This can leave error set to an object with a null message, which is why the
                    // final fallback resets it to null before returning false.
                    error = JsonConvert.DeserializeObject<ErrorInfo>(json);
                    if (error.message != null)
                        return true;
                }
                catch
                {
                }

                try
                {
                    var exInfo = JsonConvert.DeserializeObject<ExceptionInfo>(json);
                    if (exInfo.message != null)
                    {
                        error = ExToErr(exInfo);
                        return true;
                    }
                }
                catch
                {
                }
            }

            error = null;
            return false;
        }

        /// <summary>
        /// Any response that none of TryGetError's shapes recognize counts as not an error here.
        /// </summary>
        protected override bool IsError(object errorObj, HttpRequestExceptionWithDetails ex)
        {
            return TryGetError(errorObj, ex.Content, out var _); 
        }

        /// <summary>
        /// Expects the same inputs that IsError accepted; if TryGetError recognizes nothing it
        /// throws InvalidOperationException instead of returning an exception. The server message
        /// is preferred and the HTTP exception is kept as the inner exception.
        /// </summary>
        protected override Exception CreateException(object errorObj, HttpRequestExceptionWithDetails ex)
        {
            if (!TryGetError(errorObj, ex.Content, out var error))
                throw new InvalidOperationException("CreateException called with no exception", ex); 

            return new Exception(error?.message ?? ex.Message, ex); 
        }

        /// <summary>
        /// No connection object exists for this accessor because all work is done through per-call
        /// HTTP requests; callers reaching this get NotSupportedException.
        /// </summary>
        protected override object CreateConnectionObject(Connection Conn, DataAccessorBase.SessionHandling sessionHandling)
        {
            throw new NotSupportedException();
        }

        protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
        {
        }

        protected override void CloseConnection(Connection Conn, bool keepSessions)
        {
        }

        protected override bool UseServerConnectionForVersionString { get => false; }
        protected override bool CacheCatalogMetadataList { get => true; }

        /// <summary>
        /// When a tenant is set, the server version is keyed by the database key, so different
        /// tenants on one server each keep their own version entry.
        /// </summary>
        protected override string GetServerVersionKey(Connection Conn)
        {
            if (!Conn.Database.Value.IsNullOrEmpty())
                return Conn.GetDatabaseKey();
            else
                return base.GetServerVersionKey(Conn);
        }

        /// <summary>
        /// The version endpoint is called without authentication or session. The first run of up to
        /// four dot-separated digit groups in the reply is taken.
        /// </summary>
        public override string GetServerVersionString(Connection Conn)
        {
            var memberConfig = new RequestConfiguration
            {
                auth = false,
                useSession = false
            };

            const string versionPattern = @"(\d+\.)?(\d+\.)?(\d+\.)?(\d+)";

            var returnedText = StringRequest(Conn, "version", memberConfig);
            var mVersion = Regex.Match(returnedText, versionPattern);
            // System.Version needs at least two parts, so a single number gets ".0" appended:
            // "2411" becomes "2411.0" and "2502.1.7" stays as is. Text without digits gives
            // int.MaxValue.0, which compares above every version threshold in
            // GetConnectionSupportsProp.
            return (mVersion.Success ? new Version(mVersion.Value.Contains(".") ? mVersion.Value : mVersion.Value + ".0") : new Version(int.MaxValue, 0)).ToString();
        }

        /// <summary>
        /// Most capabilities depend on the server version: the first two need at least 2400,
        /// BaseKey needs 2411, and server query mode and multi-query need 2502. UPDATEABLE is
        /// decided by a per-tenant feature flag that defaults to true.
        /// </summary>
        public override bool GetConnectionSupportsProp(Connection Conn, string Property)
        {
            switch (Property)
            {
                case Properties.Lordanor.ConnectionSupport.MemberMerging:
                case Properties.Lordanor.ConnectionSupport.WritebackByName:
                    return GetServerVersion(Conn) >= new Version(2400, 0, 0, 0);
                case Properties.Lordanor.ConnectionSupport.BaseKey:
                    return GetServerVersion(Conn) >= new Version(2411, 0, 0, 0);
                case Properties.Lordanor.ConnectionSupport.ServerQueryMode:
                case "XL3_LORDANOR_DIMMULTIQRY":
                    return GetServerVersion(Conn) >= new Version(2502, 0, 0, 0);

                case "UPDATEABLE":
                    return GetFeatureFlag(Conn, "RAD-680-AXL_UpdatableCell", true);
                default:
                    return base.GetConnectionSupportsProp(Conn, Property); 
            }
        }

        /// <summary>
        /// Flags are cached per (tenant, flag name) for 60 seconds of local time. A value checked
        /// 45 seconds ago is reused, while one checked 61 seconds ago is fetched again. With no
        /// tenant the default is returned without a request or cache entry.
        /// </summary>
        private bool GetFeatureFlag(Connection conn, string flagName, bool defaultValue)
        {
            var flagExpirationInterval = TimeSpan.FromSeconds(60);

            var tenant = conn.Database.Value;
            if (tenant.IsNullOrEmpty())
                return defaultValue;

            var flagKey = (tenant, flagName);

            if (_featureFlags.TryGetValue(flagKey, out var thisConfig) &&
                DateTime.Now - thisConfig.lastChecked <= flagExpirationInterval)
            {
                return thisConfig.supported;
            }

            var flagValue = RetrieveFeatureFlag(conn, flagName, defaultValue);
            // The value is cached even when it came from the fallback after a failed request, so
            // an outage keeps returning the default until the entry expires.
            _featureFlags[flagKey] = (flagValue, DateTime.Now);
            return flagValue;
        }

        /// <summary>
        /// Any failure, whether HTTP, authentication or deserialization, is logged and turned into
        /// the supplied default instead of being thrown.
        /// </summary>
        private bool RetrieveFeatureFlag(Connection conn, string flagName, bool defaultValue)
        {
            try
            {
                var flagvalue = JsonRequest<bool>(conn, $"FeatureFlag/{flagName}", null);
                return flagvalue;
            }
            catch (Exception x)
            {
                _logger.Error(x, "Error getting flag {flag} for conn {conn}", flagName, conn);
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns exactly one variable: the effective date. It is a DateTime date-range parameter
        /// whose default is today in yyyyMMdd form, for example 20240315 style text, and it is
        /// marked dynamic.
        /// </summary>
        public override List<Dictionary<string, string>> GetVariables(Connection Conn)
        {
            var result = new Dictionary<string, string>
            {
                { "VARIABLE_NAME", EffectiveDateVariableName},
                { "DESCRIPTION", null},
                { "DESC_ATTRIBUTE", null}, 
                { "VALUE_TYPE" ,"DateTime"},
                { "VALUE_ATTRIBUTE", null},
                { "MULTILINE", BoolToSchemaString(false)},
                { "MANDATORY", BoolToSchemaString(false)},
                { "ORDER", 0.ToString(CultureInfo.InvariantCulture) },
                { "DEFAULT_VALUE", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)},
                { "DEFAULT_DYNAMIC", BoolToSchemaString(true)},
                { "DEFAULT_OPERATOR", ((int)TabularDefinition.ComparisonOperators.EqualTo).ToString(CultureInfo.InvariantCulture) },
                { "DATA_TYPE", ((int)DataTypes.DateTime).ToString(CultureInfo.InvariantCulture)},
                { "DIMENSION_UNIQUE_NAME", null},
                { "HIERARCHY_UNIQUE_NAME", null},
                { "LEVEL_UNIQUE_NAME", null},
                { "TABLE_NAME", null},
                { "COLUMN_NAME", null},
                { "VALUE_SELCTIONTYPE", ((int)Relational.Parameter.ValueSelectionTypes.DateRange).ToString(CultureInfo.InvariantCulture)},
                { "CAPTION", EffectiveDateVariableName},
            };


            return new List<Dictionary<string, string>>()
            {
                result
            };
        }

        /// <summary>
        /// Each supported schema GUID maps to its own builder. Exceptions thrown inside them are
        /// wrapped in MetadataException, while an unknown schema falls out of the try and throws an
        /// unwrapped NotSupportedException.
        /// </summary>
        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            try
            {
                if (Schema == Schemas.Catalogs)
                    return RetrieveCatalogs(Conn);
                if (Schema == Schemas.Cubes)
                    return RetrieveCubes(Conn);
                if (Schema == Schemas.Dimensions)
                    return RetrieveDimensions(Conn);
                if (Schema == Schemas.Hierarchies)
                    return RetrieveHierarchies(Conn);
                if (Schema == Schemas.Levels)
                    return RetrieveLevels(Conn);
                if (Schema == Schemas.Measures)
                    return RetrieveMeasures(Conn);
                if (Schema == Schemas.Sets)
                    return RetrieveNamedSets(Conn);
                if (Schema == ServerSetsSchemaGuid)
                    return RetrieveServerNamedSets(Conn);
                if (Schema == Schemas.MemberProperties)
                    return RetrieveMemberProperties(Conn);

                // Members are looked up through GetMembers with the full restriction array, and
                // the result is materialized into a list.
                if (Schema == Schemas.Members)
                {
                    string hierarchyUniqueName = (string) Restrictions[4];

                    return this.GetMembers(Conn, Restrictions).ToList();
                }
            }
            catch (Exception ex)
            {
                throw new MetadataException(ex); 
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// SQL queries get their parameters substituted inline by the SQL generator, using the
        /// query's enclosed-parameter settings. Other query types use the base text.
        /// </summary>
        public override string GetCommandText(ITableQuery Query)
        {
            if (Query is SqlQuery sqlQuery)
                return GetSqlGenerator().SubstituteParameters(sqlQuery.CommandTextToRun, sqlQuery.Parameters, sqlQuery.EnclosedParameters);
            else
                return base.GetCommandText(Query);
        }

        public override string GetCommandText(Connection Conn, CustomInstruction Instruction)
        {
            if (Instruction is SqlInstructionBase)
                return GetSqlGenerator().GenerateSql(Instruction);

            return base.GetCommandText(Conn, Instruction);
        }
        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions)
        {
            throw new NotSupportedException();
        }

        public virtual bool UseTags => false; 

        /// <summary>
        /// Unlike the rowset method, any failure here is logged and yields null, so a missing or
        /// broken member, tag or row reads as "not found".
        /// </summary>
        protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            try
            {
                if (Schema == Schemas.Members)
                {
                    // Index 8 of the member restrictions carries the member's unique name, which
                    // must parse or the lookup fails and returns null through the catch.
                    string uniqueName = (string)Restrictions[8];

                    if (!MdxParser.TryParseUniqueNameParts(uniqueName, out var nameParts, true, out var isKeyName))
                        throw new InvalidOperationException($"Invalid unique name {uniqueName}");

                    // Only three-part names (dimension, hierarchy, member) are resolved directly.
                    // The dimension and hierarchy parts are normalized and mapped to the
                    // hierarchy's unique name before its members are loaded.
                    if (nameParts.Length == 3)
                    {
                        string dimTag = AccessorBase.FixUniqueNameParts(nameParts[0], nameParts[1]);
                        dimTag = GetHierProp(Conn, dimTag, Columns.HIERARCHY_UNIQUE_NAME);

                        var hierMembers = GetHierarchyMembers(Conn, dimTag);

                        string memberRef = nameParts[2]; 

                        MemberInfo member = null;

                        // For a key-style name whose last part parses as an integer, for example
                        // 42, the key lookup is tried first. If the name is not key-style, the
                        // number doesn't parse or the key is missing, lookup falls back to member
                        // name, then the hierarchy's own key lookup, and finally "*" maps to the
                        // synthetic all member.
                        if (!isKeyName || !int.TryParse(memberRef, NumberStyles.Any, CultureInfo.InvariantCulture, out var numKey) || !hierMembers.memberLookupByKey.TryGetValue(numKey, out member))
                        {
                            if (!hierMembers.memberLookupByName.TryGetValue(memberRef, out member) && 
                                !hierMembers.TryGetValue(memberRef, out member) && 
                                nameParts[2] == "*")
                                member = GetAllMemberInfo();
                        }
                        if (member != null)
                            return CreateMember(Conn, dimTag, member);

                    }

                    // Names that are not three parts long, or three-part names that matched
                    // nothing, may still be session-defined members.
                    if (this.TryCreateSessionMemberMetadata(Conn, uniqueName, out var result))
                        return result;

                    return null; 
                }
                else if (Schema == Schemas.Alias)
                    throw new NotSupportedException();
                else if (Schema == TagsSchema)
                    return RetrieveTag(Conn, (string)Restrictions[3]);
                else
                {
                    this.TryRetrieveOlapRowFromRowset(Conn, Schema, Restrictions, out var result);
                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in RetrieveOlapRowImpl"); 
                return null; 
            }
            
        }

        /// <summary>
        /// Builds the synthetic "*" member at level 1 with the shared AllMemberKey, returned when a
        /// three-part name ends in "*" and no real member matched.
        /// </summary>
        private static MemberInfo GetAllMemberInfo()
        {
            return new MemberInfo
            {
                Name = "*",
                Caption = "*",
                Key = AllMemberKey,
                Level = 1
            };
        }

        /// <summary>
        /// No exception conversion is done; returning false leaves the original exception as it is.
        /// </summary>
        protected override bool TryConvertException(Exception originalEx, out Exception newException)
        {
            newException = null;
            return false;
        }

        /// <summary>
        /// One catalog row per tenant the user can access. The extra WEB_API_URL and
        /// IS_FCR_CHALLENGER values are the ones GetDatabaseUrl and IsChallenger later read through
        /// GetCatalogProps. Challenger flags are stored as schema boolean strings.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveCatalogs(Connection conn)
        {
            var result = new List<Dictionary<string, string>>();

            foreach (var tenant in JsonRequest<TenantInfo[]>(conn, "Security/UserTenants"))
            {
                var catalogRow = CreateMetadataDictionary();

                catalogRow[Columns.CATALOG_NAME] = tenant.name;
                catalogRow[Columns.XL3_CATALOG_CAPTION] = tenant.name;
                catalogRow[Columns.DESCRIPTION] = null;
                catalogRow[Columns.ROLES] = null;
                catalogRow[Columns.DATE_MODIFIED] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                catalogRow["WEB_API_URL"] = tenant.webApiUrl;
                catalogRow["SSAS_CS"] = tenant.analysisServicesCS;
                catalogRow["IS_FCR_CHALLENGER"] = BoolToSchemaString(tenant.isFCRChallenger);
                catalogRow["IS_AXL_CHALLENGER"] = BoolToSchemaString(tenant.isAXLChallenger);
                catalogRow["JSON"] = JsonConvert.SerializeObject(tenant);

                result.Add(catalogRow);
            }

            return result;
        }

        /// <summary>
        /// Each model becomes a writable CUBE row, and each of its views becomes a read-only
        /// VIRTUAL CUBE row. The serialized JSON kept on each row is what GetCubeDimensions and
        /// TryGetModelViewInfo deserialize later.
        /// </summary>
        internal virtual List<Dictionary<string, string>> RetrieveCubes(Connection conn)
        {
            var result = new List<Dictionary<string, string>>();

            foreach (var model in JsonRequest<ModelInfo[]>(conn, "Metadata/model"))
            {
                // Override model management status from server.
                model.managedModel = false;

                var cube = CreateMetadataDictionary();

                cube[Columns.CATALOG_NAME] = conn.Database.Value;
                cube[Columns.CUBE_NAME] = model.modelName;
                cube[Columns.CUBE_TYPE] = "CUBE";
                cube[Columns.IS_DRILLTHROUGH_ENABLED] = BoolToSchemaString(true);
                cube[Columns.IS_WRITE_ENABLED] = BoolToSchemaString(true);
                cube[Columns.LAST_DATA_UPDATE] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                cube[Columns.DESCRIPTION] = null;
                cube[Columns.CUBE_CAPTION] = model.modelName;

                // managedModel was forced to false above, so both this column and the serialized
                // JSON always report the model as unmanaged.
                cube[Properties.Lordanor.Cube.Managed] = BoolToSchemaString(model.managedModel);

                cube[Properties.Lordanor.Cube.DefaultConsolidationModel] = BoolToSchemaString(model.defaultConsolidationModel);

                cube[Properties.Lordanor.Cube.Json] = JsonConvert.SerializeObject(model);

                result.Add(cube);

                if (model.modelViews != null)
                {
                    foreach (var view in model.modelViews)
                    {
                        var virtCube = CreateMetadataDictionary();

                        virtCube[Columns.CATALOG_NAME] = conn.Database.Value;
                        virtCube[Columns.CUBE_NAME] = view.viewName;
                        virtCube[Columns.CUBE_TYPE] = "VIRTUAL CUBE";
                        virtCube[Columns.IS_DRILLTHROUGH_ENABLED] = BoolToSchemaString(false);
                        virtCube[Columns.IS_WRITE_ENABLED] = BoolToSchemaString(false);
                        virtCube[Columns.LAST_DATA_UPDATE] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        virtCube[Columns.DESCRIPTION] = null;
                        virtCube[Columns.CUBE_CAPTION] = view.viewName;
                        virtCube[Properties.Lordanor.Cube.Json] = JsonConvert.SerializeObject(view);
                        // Views carry no managed status; null distinguishes them from models,
                        // which always get a boolean string.
                        virtCube[Properties.Lordanor.Cube.Managed] = null;

                        result.Add(virtCube);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only dimensions belonging to the current cube are emitted. For a view, a non-measure
        /// dimension whose view entries are all Hidden is skipped too. The ordinal counts only
        /// emitted rows, so ordinals stay contiguous: three kept dimensions get 0, 1 and 2 even if
        /// others were skipped between them.
        /// </summary>
        internal virtual List<Dictionary<string, string>> RetrieveDimensions(Connection conn)
        {
            var cubeDimensions = GetCubeDimensions(conn);

            var result = new List<Dictionary<string, string>>();

            var modelDimensions = JsonRequest<DimensionInfo[]>(conn, "Metadata/dimension");

            int dimensionOrdinal = 0;

            TryGetModelViewInfo(conn, out var modelView);

            foreach (var modelDim in modelDimensions)
            {
                if (!cubeDimensions.TryGetValue(modelDim.dimensionName, out var cubeDim))
                    continue;

                if (modelDim.dimensionType != DimensionType.Measure && 
                    modelView != null && modelView.modelViewDimensions.Where(x => x.dimensionName == modelDim.dimensionName).All(x => x.axis == ViewAxis.Hidden))
                    continue;

                var dimRow = CreateMetadataDictionary();

                dimRow[Columns.DIMENSION_UNIQUE_NAME] = AccessorBase.FixUniqueNamePart(modelDim.dimensionName);
                dimRow[Columns.DIMENSION_NAME] = modelDim.dimensionName;
                dimRow[Columns.DIMENSION_CAPTION] = modelDim.dimensionName;
                dimRow[Columns.DESCRIPTION] = null;
                // The default hierarchy starts as the shared default name and is replaced below by
                // the hierarchy flagged as default; an empty name on that hierarchy falls back to
                // the shared name.
                dimRow[Columns.DEFAULT_HIERARCHY] = AccessorBase.FixUniqueNameParts(modelDim.dimensionName, DefaultHierarchyName);
                dimRow[Columns.DIMENSION_TYPE] = Convert(modelDim.dimensionType).ToString(CultureInfo.InvariantCulture);
                dimRow[Columns.DIMENSION_ORDINAL] = dimensionOrdinal.ToString(CultureInfo.InvariantCulture);

                if (modelDim.hierarchies != null && modelDim.hierarchies.TryGetFirst(h => h.isDefaultHierarchy, out var defHier))
                {
                    var hierName = defHier.hierarchyName.IsNullOrEmpty() ? DefaultHierarchyName : defHier.hierarchyName;
                    dimRow[Columns.DEFAULT_HIERARCHY] = AccessorBase.FixUniqueNameParts(modelDim.dimensionName, hierName);
                }

                dimRow["JSON"] = JsonConvert.SerializeObject(modelDim);
                dimRow["LORDANOR_TYPE"] = ((int)modelDim.dimensionType).ToString(CultureInfo.InvariantCulture);
                dimRow["LORDANOR_TIME_BASED"] = BoolToSchemaString(modelDim.timeBasedHierarchies); 

                // A view maps its dimensions to null in GetCubeDimensions, so view dimensions
                // always get role "0".
                if (cubeDim != null)
                    dimRow["ROLE"] = cubeDim.role;
                else
                    dimRow["ROLE"] = "0";

                result.Add(dimRow);
                dimensionOrdinal++;
            }

            return result;
        }


        /// <summary>
        /// Maps the current cube's dimension names to their model entries. JSON without model
        /// dimensions is reread as a view, whose dimension names map to null. Dictionary.Add throws
        /// ArgumentException if a name appears twice.
        /// </summary>
        Dictionary<string, ModelDimensionInfo> GetCubeDimensions(Connection conn)
        {
            var result = new Dictionary<string, ModelDimensionInfo>();

            var modelJson = GetCubeProp(conn, "JSON");
            var model = JsonConvert.DeserializeObject<ModelInfo>(modelJson);

            if (model.dimensions != null)
            {
                foreach (var dimInfo in model.dimensionInfo)
                {
                    result.Add(dimInfo.dimensionName, dimInfo); 
                }
            }
            else
            {
                var view = JsonConvert.DeserializeObject<ModelViewInfo>(modelJson);

                if (view.modelViewDimensions != null)
                {
                    foreach (var dimInfo in view.modelViewDimensions)
                    {
                        result.Add(dimInfo.dimensionName, null);
                    }
                }
            }

            return result; 
        }

        /// <summary>
        /// Any dimension type not listed maps to 0.
        /// </summary>
        private int Convert(DimensionType dimensionType)
        {
            switch (dimensionType)
            {
                case DimensionType.Measure:
                    return 2; // Measures_Dim
                case DimensionType.Account:
                    return 6; // Accounts
                case DimensionType.Time:
                    return 1; // Time
                case DimensionType.Currency:
                    return 11; // Currency
                case DimensionType.Scenario:
                    return 9; // Scenario
            }

            return 0; // DefaultDimension;
        }

        /// <summary>
        /// Only virtual cubes (model views) produce a view. For a regular cube this returns false
        /// without reading the JSON.
        /// </summary>
        internal bool TryGetModelViewInfo(Connection conn, out ModelViewInfo view)
        {
            view = null;
            if (GetCubeProp(conn, "CUBE_TYPE") == "VIRTUAL CUBE")
            {
                var viewJson = GetCubeProp(conn, "JSON");
                view = JsonConvert.DeserializeObject<ModelViewInfo>(viewJson);
            }

            return view != null; 
        }
    }
}
