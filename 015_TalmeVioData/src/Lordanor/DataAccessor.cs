using Serilog;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Sql;
using TalmeVio.Data.Sql.SqlServer;
using TalmeVio.Data.Relational;
using TalmeVio.Identity;
using TalmeVio.Extensions;
using HttpMethod = System.Net.Http.HttpMethod;


namespace TalmeVio.Data.Lordanor
{
    /// <summary>
    /// Lordanor Http accessor
    /// </summary>
    public partial class DataAccessor : HttpJsonDataAccessorBase, IRelationalAccessor, IMdqDataAccessor<MemberInfo, int>
    {
        /// <summary>
        /// May not be null but can be empty if we are the implied first member AKA [UnqualifiedName]
        /// </summary>
        internal const int MemUn_DimPartIdx = 0;

        /// <summary>
        /// Only used to find [Dict] as the last part, not to be confused as Hierarchy levels or other lineages
        /// </summary>
        internal const int MemUn_HierPartIdx = 1;

        /// <summary>
        /// The simple name part of the tag value - [ eg. [customers].[country].[Eng] and [Eng] parts
        /// </summary>
        internal const int MemUn_NamePartIdx = 2;

        internal const int MemUn_PartCount = 3;

        /// <summary>
        /// When using the old MDQ API, custom properties were sent in this position and encoded with {,}
        /// as a kind of embedded dictionary. Although the api supports it, we don't use it anymore
        /// </summary>
        private const int TagsUniqueNameRestrictionPosition = 3;

        /// <summary>
        /// The key given to the member with name 'All member'  
        /// </summary>
        internal const int AllMemberKey = int.MinValue;

        /// <summary>
        /// Helper.
        /// Used to recognise the request is 'special' and is not command or query
        /// It allows us to pull additional UserData from the backend such as the current username etc..
        /// </summary>
        private const string RequestPropUseServerUrl = "useServerUrl";

        /// <summary>
        /// Http Client instance used for JSON requests
        /// </summary>
        private IHttpClient _httpClient;

        /// <summary>
        /// When processing a query (or anything relational) we need to switch providers in flight
        /// </summary>
        private readonly Sql.SqlServer.DataAccessor _sqlAccessor;

        private readonly Dorrilia.DataAccessor _anaAccessor;

        /// <summary>
        /// Some report and security settings
        /// </summary>
        private LordanorSettings _settings;

        private ReportToTupleQueryConvertor _currentQuery;

        internal IEnumerable<int> ReservedMemberKeys
        {
            // AllMemberKey, int.MinValue, is the only reserved key.
            get { yield return AllMemberKey; }
        }

        private Relational.SqlGenerator GetSqlGenerator()
        {
            // The generator is requested for an ODBC connection, independent of the HTTP
            // connection this accessor reports.
            return _sqlAccessor.GetSqlGenerator(new RelationalConnection {Type = RelationalConnectionType.ODBC});
        }

        /// <summary>
        /// Provide an instance to ensure requests are performed using the correct context 
        /// and then update the Value to reference the new accessor.
        /// Responses are cached by connection so changing this will force a re-read.
        /// </summary>
        protected override IHttpClient HttpClient { get { return _httpClient; } }


        private const string GlobalVariableDateRetrieved = "GlobalVariableDateRetrieved";
        internal const string EffectiveDateVariableName = "EffectiveDate";
        internal const string UseKeysInQueriesVariableName = "UseKeysInQueries";
        internal const string DefaultHierarchyName = "DefaultHierarchy";

        /// <summary>
        /// Creates a new client without any cookie context
        /// </summary>
        /// <returns></returns>
        private void CreateHttpClient()
        {
            // Each call replaces the client, so any cookies held by the previous client are
            // dropped.
            _httpClient = new HttpClientWrapper(TalmeVio.Net.GetHttpClient(true, true));
        }

        /// <summary>
        /// Delay resolving the impersonator until it is needed. This allows the server-side 
        /// settings to be emitted without having evaluated secrets prematurely
        /// </summary>
        /// <param name="impersonator"></param>
        /// <returns></returns>
        private bool TryGetImpersonator(out LordanorImpersonation impersonator)
        {
            // Null settings, or settings without an impersonator, return false.
            impersonator = _settings?.Impersonator;
            return impersonator != null;
        }

        /// <summary>
        /// The <see cref="Connection.Settings"/> will be a <see cref="LordanorSettings"/> instance from
        /// the <see cref="DataSources"/>
        /// </summary>
        public override object Settings
        {
            // A value that is not LordanorSettings leaves the settings null.
            set { _settings = value as LordanorSettings; }
            get { return _settings;  }
        }

        /// <summary>
        /// Some malevolent characters have been detected in any incoming query, or from the backend api, which means work can not continue
        /// </summary>
        /// <param name="queryText"></param>
        /// <returns></returns>
        private bool CheckForInvalidRequest(string queryText)
        {
            // A table name only counts when it is preceded by a space, comma or open parenthesis.
            // Text is lower-cased first and whitespace, dots and brackets become spaces, so
            // "FROM [dbo].App_DataSources" matches through " app_datasources".
            foreach(var tableName in new string[]{"app_datasources", "app_filesystem", "app_filesystemsecurity", "app_modulesecurity"})
            {
                var normalizedQuery = Regex.Replace(queryText.ToLower(), @"[\s\.\[\]]", " ");
                if (normalizedQuery.Contains(" " + tableName + " ") || normalizedQuery.Contains("(" + tableName + ")") || normalizedQuery.Contains("(" + tableName + " ") || normalizedQuery.Contains(" " + tableName + ")") ||
                    normalizedQuery.Contains("," + tableName + " ") || normalizedQuery.Contains("," + tableName + ",") || normalizedQuery.Contains(" " + tableName + ",") || normalizedQuery.Contains(" " + tableName) || normalizedQuery.Contains("," + tableName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Converts result to a string avoiding erroring if result is null or DBNull
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private string GetString(object val)
        {
            // DBNull and null both become the empty string, so callers cannot tell them apart from
            // an empty value.
            if (val == null || val is DBNull)
            {
                return "";
            }
            return val.ToString();
        }

        /// <summary>
        /// Returns global variables
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="variable"></param>
        /// <returns></returns>
        /// <exception cref="KeyNotFoundException"></exception>
        public override string GetGlobalVariableValue(Connection conn, string variable)
        {
            // The user name is served from the user data, not from the variables dictionary, and
            // is checked before any variable fetch.
            if (string.Equals(variable, "global.username", StringComparison.OrdinalIgnoreCase))
            {
                return GetUserName(conn);
            }

            var globalVars = GetGlobalVariables(conn);
            // The lookup ignores case. If several keys differ only by case, the first in
            // enumeration order wins.
            var g = globalVars.FirstOrDefault(v => v.Key.ToLower() == variable.ToLower());

            // A match with an empty key is treated as not found, and an unknown variable throws
            // rather than returning null.
            if (!string.IsNullOrEmpty(g.Key))
                return g.Value;
            throw new KeyNotFoundException();
        }

        /// <summary>
        /// There can be special global variables that are to do with filtering, with the effective date being the best example
        /// Besides those per-document and per-user values, we get global server specific objects from here.
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        private Dictionary<string,string> GetGlobalVariables(Connection conn)
        {
            Guid SchemaID = Schemas.Variables;
            PolicyItem policy = GetCachePolicy(conn, SchemaID);
            bool isInvalidCache = false;

            // Variables are cached under an empty key, unlike user data, which is keyed per
            // connection.
            if (_UserCache.TryGetValue(conn, SchemaID, "", policy, out Dictionary<string,string> vars))
            {
                // The retrieval time is stored inside the cached dictionary itself in invariant
                // culture, so it parses back the same on any machine locale.
                DateTime parsedTime = DateTime.Parse(vars[GlobalVariableDateRetrieved], CultureInfo.InvariantCulture);
                // Cached variables older than 15 seconds are refetched even if the cache policy
                // would still serve them.
                if ((DateTime.Now - parsedTime).TotalSeconds > 15)
                    isInvalidCache = true;
                _logger.Verbose("GetGlobalVariables invalid = {invalid}", isInvalidCache);
            }

            if (vars == null || isInvalidCache)
            {
                // A stale dictionary is reused rather than replaced, so keys missing from the new
                // response keep their old values. Returned keys overwrite existing ones.
                if (vars == null)
                {
                    vars = new Dictionary<string, string>();
                }
                var globalVars = JsonRequest<Dictionary<string, string>>(conn, 
                    "Metadata/globalvariable"
                    );
                
                // Here, we copy the dictionary contents from the retrieved dictionary so we don't loose other values
                // that were added in different ways (eg. dimension tables)
                foreach (var item in globalVars)
                {
                    vars[item.Key] = item.Value;
                }

                // The name of the model can be dynamic so we now capture it and replace the connection's value
                // This is a hack for now - but is worth it for the user flow in being able to make the ODC file without hardcoding full details
                // and not requiring subsequent edits to both copies
                if (conn.Properties.TryGetValue("CALROTIA_LORDANOR_MODEL_NAME", out var dynamicModelProp))
                {
                    if (globalVars.TryGetValue(dynamicModelProp, out var dynamicModelValue) && !string.IsNullOrEmpty(dynamicModelValue))
                    {
                        conn.Cube = new StringVariable(dynamicModelValue);
                    }
                }

                // These dimensions do not map to physical tables but is part of the nature of lordanor's href system. 
                // we therefore artifically create the syntax to define where the tables are.
                var dimList = GetDimensions(conn);
                foreach (var dim in dimList)
                {
                    // For example, ROLE "Region" and caption "Sales Area" give
                    // "DimensionTable.Region" = "[dbo].[Dim_PC_Sales_Area]". Only spaces are
                    // replaced.
                    vars["DimensionTable." + dim["ROLE"]] = "[dbo].[Dim_PC_" +
                                                            dim["DIMENSION_CAPTION"].Replace(' ', '_') + "]";
                }

                // The timestamp is written last, after all merges, and is then stored as an
                // ordinary variable alongside the server values.
                vars[GlobalVariableDateRetrieved] = DateTime.Now.ToString(CultureInfo.InvariantCulture);
                TryCacheValue(conn, policy, SchemaID, "", vars);
            }

            return vars;
        }

        /// <summary>
        /// GetUserInformation is a bit hacky.
        /// 
        /// Originally UserName, ID and everything was a string, so if the user was anonymous it was an empty string
        /// But there were a few issues with this approach as different consumers of the information were testing for empty and null 
        /// which caused potential server exceptions.
        /// 
        /// To get the best of both worlds we still use UserName for report isolation, but obfuscate it to the frontend.
        /// In the security documents we introduce the concept and tag the user as anonymous.
        /// This means a loggedin user will:
        /// - see has a GUID as the username instead of their real name
        /// - not see other module access (real users/sys admins will continue to see everything as before)
        /// 
        /// In essence, Username is used for impersonation and identification, obfuscatedid is a 'safe' GUID used for XLC consumption that reflects all
        /// security restrictions on how much the user can see
        /// 
        /// UserData may not return any response - because the user had not logged in yet. In this scenario we assume they are anonymous and
        /// return empty strings so the XLC server does not break.
        /// 
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public override UserInformation GetUserInformation(Connection Conn)
        {
            var data = GetUserData(Conn);
            var id = data.obfuscatedId ?? data.userName;
            var isAnonymous = data.obfuscatedId == null;
 
            return new UserInformation(id, isAnonymous);
        }

        /// <summary>
        /// Some properties that can be interpretted (like WorkSpaceName for instance)
        /// Being extensible, we don't want to define a concrete class that can not do this
        /// because External security may provide more data.. but we residually expect UserName to be returned
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        private UserData GetUserData(Connection conn)
        {
            Guid SchemaID = Schemas.UserInfo;
            string key = conn.GetConnectionKey();
            PolicyItem policy = GetCachePolicy(conn, SchemaID);

            // User data is cached per connection key, so each distinct connection makes its own
            // Security/UserData request.
            if (!_UserCache.TryGetValue(conn, SchemaID, key, policy, out UserData value))
            {
                value = JsonRequest<UserData>(conn, "Security/UserData");

                TryCacheValue(conn, policy, SchemaID, key, value);
            }
            return value;
        }

        private string GetUserName(Connection conn)
        {
            return GetUserData(conn).userName;
        }
        
        
        /// <summary>
        /// Scans the queryText, replaces Global variables in the form {Global.Variable} 
        /// with their contents from the server, replaces {Global.UserName} with the current user name
        /// 
        /// Variables are matched case-insensitively
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="queryText"></param>
        /// <returns></returns>
        private string ReplaceGlobalVariables(Connection conn, string queryText)
        {
            // Fast escape if there's no match
            if (!Regex.IsMatch(queryText, @"\{[a-zA-Z0-9\.\-_ ]+\}"))
            {
                return queryText;
            }

            Dictionary<string,string> globalVars = GetGlobalVariables(conn);
            
            var userName = GetUserName(conn);

            bool substitutionMade;
            // Keep iterating over the string until no further global variables were found
            do
            {
                substitutionMade = false;
                // Global.UserName is added to the server variables for each pass, so it is
                // substituted like any other variable.
                foreach (var keyValue in globalVars.Union(new[] { new KeyValuePair<string,string>("Global.UserName",userName) }))
                {
                    var globalVar = '{' + keyValue.Key + '}';
                    // Matching ignores case, so {global.username} and {GLOBAL.USERNAME} are both
                    // replaced.
                    if (queryText.Contains(globalVar, StringComparison.InvariantCultureIgnoreCase))
                    {
                        queryText = queryText.Replace(globalVar, keyValue.Value, StringComparison.InvariantCultureIgnoreCase);
                        substitutionMade = true;
                    }
                }
            }
            while (substitutionMade);

            return queryText;
        }
        
        /// <summary>
        /// When we do a metadata request for hierarchies we may not necessarily have the right
        /// dimension (like if the hierarchy is called All Time) and the dimension 
        /// hasn't been resolved. In these instances the hierarchy is really the 
        /// dimension
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="hierarchy"></param>
        /// <returns></returns>
        internal virtual string ResolveDimension(Connection conn, string hierarchy)
        {
            return hierarchy;
        }

        internal DataTable ExecuteQueryRelational(Connection conn, string datasource, string queryText)
        {
            // Pre-process query - after the parameters have been evaluated in the string
            if (CheckForInvalidRequest(queryText))
                throw new Exception("Invalid Request");

            // Replace global variables in query
            queryText = ReplaceGlobalVariables(conn, queryText);

            return ExecuteFinalQuery(conn, datasource, queryText);
        }
        
        /// <summary>
        /// Sends the query to the backend's relational endpoint
        /// Execute Query and populate datatable with results
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="queryText"></param>
        /// <returns></returns>
        private DataTable ExecuteFinalQuery(Connection conn, string datasource, string queryText)
        {
            var config = new RequestConfiguration()
            {
                method = HttpMethod.Put,
                data = new {datasource = datasource, query = queryText}
            };
            ConfigureCommandRequest(config, conn);

            _logger.Debug("Running Json request to {path} datasource {datasource} with relational query {sql}", "Query/relational", datasource, queryText);
            return CreateDataTableFromRequest(conn, "Query/relational", config);
        }

        /// <summary>
        /// Send a path to the backend works out the shape of the returned rowset, schema and records
        /// and populates a DataTable and returns this as a result
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="path"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private DataTable CreateDataTableFromRequest(Connection conn, string path, RequestConfiguration config)
        {
            _logger.Debug("Running Json request to {path} on {conn} in CreateDataTableFromRequest", path, conn);

            _logger.Verbose("Running Json request to {path} on {conn} with data {@data}", path, conn, config.data);

            dynamic response;

            using (_logger.DebugTimer("Running Json request to {path} on {conn}", path, conn))
            {
                response = JsonRequest<dynamic>(conn, path, config);
            }
            var dt = new DataTable();
            // A response with no fields yields a table with no columns.
            if (response.fields != null)
            {
                foreach (dynamic c in response.fields ?? new string[0])
                {
                    string name = (string)c;
                    // A repeated field name gets the current column count appended. For example,
                    // fields ["Amount","Amount"] produce columns "Amount" and "Amount_1".
                    if (dt.Columns.Contains(name))
                        name = name + "_" + dt.Columns.Count;
                    var dc = dt.Columns.Add(name);
                    // Column types come from fieldTypes at the same position as the column just
                    // added, so fields and fieldTypes must be parallel arrays of equal length.
                    string type = (string)response.fieldTypes[dt.Columns.IndexOf(dc)];
                    if (type != null)
                    {
                        // Unrecognised or null type names leave the column at the DataTable
                        // default of string. Decimal is narrowed into a double column.
                        switch (type)
                        {
                            case "Int32":
                                dc.DataType = typeof(int);
                                break;
                            case "Int64":
                                dc.DataType = typeof(long);
                                break;
                            case "String":
                                dc.DataType = typeof(string);
                                break;
                            case "Double":
                            case "Decimal":
                                dc.DataType = typeof(double);
                                break;
                            case "Boolean":
                                dc.DataType = typeof(bool);
                                break;
                            case "DateTime":
                                dc.DataType = typeof(DateTime);
                                break;

                        }
                    }
                }
            }

            if (response.data != null)
            {
                foreach (dynamic row in response.data)
                {
                    var nr = dt.NewRow();
                    var i = 0;
                    // Row values are assigned by position, so each row must list its values in the
                    // same order as fields.
                    foreach (dynamic v in row)
                    {
                        // The switch compares against the CLR type name of the column, not the
                        // type name the backend sent.
                        var typ = dt.Columns[i].DataType.Name;
                        dynamic val = v;
                        string valueText = (string)v;

                        // A null or empty value is never assigned, so the cell stays DBNull
                        // whatever the column type.
                        if (!string.IsNullOrEmpty(valueText))
                        {
                            switch (typ)
                            {
                                case "Int32":
                                    // A number outside the Int32 range throws here and fails the
                                    // whole table.
                                    val = Int32.Parse(valueText);
                                    break;
                                case "Int64":
                                    val = Int64.Parse(valueText);
                                    break;
                                case "String":
                                    val = valueText;
                                    break;
                                case "Double":
                                case "Decimal":
                                    val = Double.Parse(valueText, CultureInfo.InvariantCulture);
                                    break;
                                case "Boolean":
                                    val = Boolean.Parse(valueText);
                                    break;
                                case "DateTime":
                                    if (DateTime.TryParse(valueText, out var dateTimeValue))
                                    {
                                        val = dateTimeValue;
                                    }
                                    break;
                            }
                            nr[i] = val;
                        }
                        i++;
                    }
                    dt.Rows.Add(nr);
                }
            }

            return dt;
        }

        /// <inheritdoc />
        public override void UpdateRenamedConnection(Connection Conn)
        {
            _logger.Verbose("UpdateRenamedConnection for {Conn}", Conn);

            // Only do this if the model is dynamic
            if (Conn.Properties.TryGetValue("CALROTIA_LORDANOR_MODEL_NAME", out var lordanorModelName))
            {
                _logger.Verbose("UpdateRenamedConnection lordanorModelName = {lordanorModelName}", lordanorModelName);

                // This reads through the 15-second variable cache, so a recent fetch may be reused
                // instead of a fresh server value.
                if (GetGlobalVariables(Conn).TryGetValue(lordanorModelName, out var modelName) && !string.IsNullOrEmpty(modelName))
                {
                    _logger.Verbose("UpdateRenamedConnection new lordanorModelName = {modelName}", modelName);
                    Conn.Cube = new StringVariable(modelName);
                }
            }
        }

        /// <summary>
        /// We need to allow native SQL through to via the backend so we don't want to rebuild it
        /// </summary>
        /// <param name="Query"></param>
        public override void RebuildQuery(ITableQuery Query)
        {
            // SqlQuery text is passed through unchanged so native SQL reaches the backend as
            // written. Other queries are rebuilt by the base.
            if (!(Query is SqlQuery))
                base.RebuildQuery(Query);
        }

        /// <summary>
        /// Implementation of DataAccessor that retrieves data from a database.
        /// </summary>
        /// <param name="Query">Query specification.</param>
        /// <param name="Handler">Method to be called once for every row returned by the query.</param>
        public override void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
        {
            if (Query is SqlQuery q)
            {
                // The query runs through the backend, and the resulting table is then replayed row
                // by row to the handler through the SQL Server accessor.
                DataTable dt = ResolveParametersAndExecuteQuery(q);
                _sqlAccessor.ExecuteDataTable(dt, Handler);
            }
            else
                base.ExecuteQueryReader(Query, Handler);
        }

        private DataTable ResolveParametersAndExecuteQuery(SqlQuery query)
        {
            // Parameters are resolved into the command text before the system-table check and
            // variable substitution run on it.
            string commandText = GetCommandText(query);
            return ExecuteQueryRelational(query.Connection, query.Datasource, commandText);
        }
        /// <inheritdoc />
        public override RelationalConnection GetRelationalConnection(Connection conn)
        {
            // Relational work for this accessor is reported as HTTP, since queries go through the
            // backend rather than a direct database link.
            return new RelationalConnection()
            {
                Type = RelationalConnectionType.HTTP
            };
        }
    }
}
