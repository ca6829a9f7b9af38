/*
 * Runs relational queries and reads global variables and user data through a JSON-over-HTTP
 * service, caching results per connection in _UserCache. A relational query goes through
 * ExecuteQueryRelational: brace placeholders are replaced with global variable values, the text is
 * rejected if it names any of a fixed set of tables, and it is then sent as a PUT to
 * "Query/relational". The JSON reply, made of field names, field types and row arrays, is turned
 * into a typed DataTable. The global variable set is refetched once its stored timestamp is more
 * than 15 seconds old, and a refetch can also rename the connection's model by replacing its Cube.
 * The HTTP client and the settings are instance state; HttpClient returns null until
 * CreateHttpClient has run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Dorrilia;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Sql.SqlServer;
using TalmeVio.Data.Relational;
using TalmeVio.Identity;
using TalmeVio.Logging;
using Serilog;
using ActiveQueryBuilder.Core;
using Newtonsoft.Json;

namespace TalmeVio.Data.Lordanor
{
    public partial class LordanorDataAccessor : HttpJsonDataAccessorBase, IRelationalAccessor, IMdqDataAccessor<MemberInfo, int>
    {
        /// <summary>
        /// Indexes into a member unique name split into three parts, in dimension, hierarchy and
        /// name order; MemUn_PartCount is that part count.
        /// </summary>
        internal const int MemUn_DimPartIdx = 0;
        internal const int MemUn_HierPartIdx = 1;
        internal const int MemUn_NamePartIdx = 2;
        internal const int MemUn_PartCount = 3;

        private const int TagsUniqueNameRestrictionPosition = 3;
        /// <summary>
        /// int.MinValue is the key kept for the all member, and it is the only value
        /// ReservedMemberKeys yields.
        /// </summary>
        internal const int AllMemberKey = int.MinValue;

        private const string RequestPropUseServerUrl = "useServerUrl";

        /// <summary>
        /// An iterator, so each enumeration starts again and yields the single reserved key.
        /// </summary>
        internal IEnumerable<int> ReservedMemberKeys
        {
            get
            {
                yield return AllMemberKey;
            }
        }

        /// <summary>
        /// Set only by CreateHttpClient; the HttpClient override returns this field unchanged.
        /// </summary>
        private IHttpClient _httpClient;
        private readonly DorriliaDataAccessor _anaAccessor;

        protected override IHttpClient HttpClient => _httpClient;

        /// <summary>
        /// Builds a new SQL Server generator on each call, using the current culture.
        /// </summary>
        private Relational.SqlGenerator GetSqlGenerator()
        {
            return new Sql.SqlServer.SqlGenerator(CurrentCulture);
        }


        /// <summary>
        /// Each call replaces any earlier wrapper with a new one.
        /// </summary>
        private void CreateHttpClient()
        {
            _httpClient = new HttpClientWrapper(TalmeVio.Net.GetHttpClient(true, true));
        }

        /// <summary>
        /// Retrieve impersonator from settings (which may be null)
        /// </summary>
        /// <returns>True if an impersonator is defined; false otherwise</returns>
        private bool TryGetImpersonator(out LordanorImpersonation impersonator)
        {
            // The null-conditional makes both a missing settings object and a missing impersonator
            // return false.
            impersonator = _settings?.Impersonator;
            return impersonator != null;
        }

        LordanorSettings _settings;



        public override object Settings
        {
            get
            {
                return _settings;
            }
            set
            {
                // The 'as' cast means that assigning an object of any other type sets _settings to
                // null instead of throwing.
                _settings = value as LordanorSettings;
            }
        }

        /// <summary>
        /// Key stored inside the cached global variable dictionary; its value is the time of the
        /// fetch, written as invariant-culture text.
        /// </summary>
        const string GlobalVariableDateRetrieved = "GlobalVariableDateRetrieved";
        internal const string EffectiveDateVariableName = "EffectiveDate";
        internal const string UseKeysInQueriesVariableName = "UseKeysInQueries";
        internal const string DefaultHierarchyName = "DefaultHierarchy";

        private bool CheckForInvalidRequest(string queryText)
        {
            string[] restrictedTables = new string[] { "app_datasources", "app_filesystem", "app_filesystemsecurity", "app_modulesecurity" };
            // The lookbehind only rejects a preceding letter, digit, underscore, @, # or $. For
            // example, "dbo.app_datasources" matches, while "xapp_datasources" does not. Nothing
            // is checked after the name, so "app_datasources2" also matches.
            foreach (string tableName in restrictedTables)
            {
                // Match the table name wherever it starts an identifier, whatever precedes it
                // (whitespace, brackets, quotes, schema qualifiers, comments, ...).
                if (Regex.IsMatch(queryText, @"(?<![\w@#$])" + Regex.Escape(tableName), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    return true;
            }

            return false;
        }

        private string GetString(object val)
        {
            // Both null and DBNull become the empty string.
            if (null == val || val is DBNull)
                return "";

            return val.ToString();
        }

        public override string GetGlobalVariableValue(Connection conn, string variable)
        {
            // Any casing of "global.username" returns the user name without loading the variable
            // set.
            if (String.Equals(variable, "global.username", StringComparison.OrdinalIgnoreCase))
                return GetUserName(conn);

            // Keys are compared after ToLower, so the lookup ignores case but scans every entry.
            var result = GetGlobalVariables(conn).FirstOrDefault((v) =>
                               v.Key.ToLower() == variable.ToLower()
                           );
            // On a miss, FirstOrDefault returns a default pair whose Key is null, and that case
            // becomes a KeyNotFoundException.
            if (!String.IsNullOrEmpty(result.Key))
            {
                return result.Value;
            }
            throw new KeyNotFoundException();
        }

        Dictionary<string, string> GetGlobalVariables(Connection conn)
        {
            var schemaId = Schemas.Variables;
            PolicyItem policy = GetCachePolicy(conn, schemaId);
            bool invalid = false;
            Dictionary<string, string> result;
            // A single entry per connection and schema is cached under the empty key.
            if (_UserCache.TryGetValue(conn, schemaId, "", policy, out result))
            {
                // Every dictionary this method caches carries the timestamp key, which is set just
                // before the dictionary is stored.
                var retrievedValue = result[GlobalVariableDateRetrieved];
                var retrievedDate = DateTime.Parse(retrievedValue, System.Globalization.CultureInfo.InvariantCulture);
                // Both times are local. For example, a fetch at 10:00:00 read again at 10:00:16
                // gives 16 > 15, so it is refetched; read at 10:00:15 it is still used.
                if ((DateTime.Now - retrievedDate).TotalSeconds > 15)
                {
                    invalid = true;
                }
                _logger.Verbose("GetGlobalVariables invalid = {invalid}", invalid);
            }

            if (result == null || invalid)
            {
                // A stale dictionary is updated in place, so service values overwrite keys they
                // share, and keys the service no longer returns stay in it.
                if (result == null)
                    result = new Dictionary<string, string>();
                var jsonResult = JsonRequest<Dictionary<string, string>>(conn, "Metadata/globalvariable", null);
                foreach (var kv in jsonResult)
                    result[kv.Key] = kv.Value;


                // A rename is applied only when the connection has the model-name property and the
                // service returns an entry keyed by that name; an empty value leaves Cube
                // unchanged.
                if (conn.Properties.TryGetValue("XL3_LORDANOR_MODEL_NAME", out string lordanorModelName) && jsonResult.TryGetValue(lordanorModelName, out string newModelName))
                {
                    if (!string.IsNullOrEmpty(newModelName))
                    {
                        // Model name has been renamed, update on the connection directly.
                        conn.Cube = new StringVariable(newModelName);
                    }
                }
                // Model retrieve dimensions
                foreach (var dim in GetDimensions(conn))
                {
                    // For example, ROLE "Sales" with caption "Cost Center" gives the key
                    // "DimensionTable.Sales" and the value "[dbo].[Dim_PC_Cost_Center]". Only
                    // spaces are replaced.
                    result[$"DimensionTable.{dim["ROLE"]}"] = $"[dbo].[Dim_PC_{dim["DIMENSION_CAPTION"].Replace(' ', '_')}]";
                }

                // Cache
                result[GlobalVariableDateRetrieved] = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Runs after a refetch or a refresh and stores the merged dictionary with its new
                // timestamp.
                TryCacheValue(conn, policy, schemaId, "", result);
            }
            return result;
        }



        public override UserInformation GetUserInformation(Connection Conn)
        {
            UserData res = this.GetUserData(Conn);
            // The id field is used when present, otherwise the user name. The user counts as
            // anonymous exactly when that id field is null.
            string userID = res.obfuscatedId ?? res.userName;
            bool userIsAnonymous = res.obfuscatedId == null;
            UserInformation userInfo = new UserInformation(userID, userIsAnonymous);
            return userInfo;
        }

        /// <summary>
        /// Retreives and caches user information
        /// </summary>
        /// <param name="conn">Database connection</param>
        /// <returns>Resulting user data</returns>
        private UserData GetUserData(Connection conn)
        {
            Guid schemaId = Schemas.UserInfo;
            // User data is cached under the connection key, so each distinct connection key
            // triggers one "Security/UserData" request until the cache policy drops the entry.
            var connKey = conn.GetConnectionKey();
            PolicyItem policy = GetCachePolicy(conn, schemaId);
            UserData result;
            if (!_UserCache.TryGetValue(conn, schemaId, connKey, policy, out result))
            {
                result = JsonRequest<UserData>(conn, "Security/UserData", null);
                TryCacheValue<UserData>(conn, policy, schemaId, connKey, result);
            }
            return result;
        }



        private string GetUserName(Connection conn)
        {
            return this.GetUserData(conn).userName;

        }


        string ReplaceGlobalVariables(Connection conn, string queryText)
        {

            // Quick exit: text with no brace token made of letters, digits, dots, hyphens,
            // underscores or spaces comes back unchanged, without fetching any variables or user
            // data.
            if (!Regex.IsMatch(queryText, @"\{[a-zA-Z0-9\.\-_ ]+\}"))
                return queryText;

            var globals = GetGlobalVariables(conn);
            string userName = GetUserName(conn);

            // Passes repeat while any placeholder was replaced, so a value that itself contains a
            // placeholder is expanded on the next pass. For example, {A} becomes "x {B}", and the
            // next pass replaces {B}. Placeholders with no matching variable are left as they are.
            bool repeat = false;
            do
            {
                repeat = false;

                // Global.UserName is added to the stored variables for this substitution, and keys
                // are matched ignoring case, so {global.username} is also replaced.
                foreach (var kvp in globals.Union(new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Global.UserName", userName) }))
                {
                    var cacheDependentKey = "{" + kvp.Key + "}";
                    if (queryText.Contains(cacheDependentKey, StringComparison.InvariantCultureIgnoreCase))
                    {
                        queryText = queryText.Replace(cacheDependentKey, kvp.Value, StringComparison.InvariantCultureIgnoreCase);
                        repeat = true;
                    }
                }
            } while (repeat);

            return queryText;
        }

        internal virtual string ResolveDimension(Connection conn, string hierarchy)
        {
            return hierarchy;
        }

        ReportToTupleQueryConvertor _currentQuery;


        internal DataTable ExecuteQueryRelational(Connection conn, string datasource, string queryText)
        {
            // Substitution runs before the table check, so table names brought in by variable
            // values are also caught.
            queryText = ReplaceGlobalVariables(conn, queryText);
            if (CheckForInvalidRequest(queryText))
                throw new Exception("Invalid Request");

            return this.ExecuteFinalQuery(conn, datasource, queryText);
        }

        private DataTable ExecuteFinalQuery(Connection conn, string datasource, string queryText)
        {
            // The datasource and the final query text travel together as the body of a PUT
            // request.
            var config = new RequestConfiguration()
            {
                method = HttpMethod.Put,
                data = new
                {
                    datasource = datasource,
                    query = queryText
                }
            };

            ConfigureCommandRequest(config, conn);
            _logger.Debug("Running Json request to {path} datasource {datasource} with relational query {sql}", "Query/relational", datasource, queryText);

            return CreateDataTableFromRequest(conn, "Query/relational", config);
        }

        private DataTable CreateDataTableFromRequest(Connection conn, string path, RequestConfiguration config)
        {
            _logger.Debug("Running Json request to {path} on {conn} in CreateDataTableFromRequest", path, conn);
            _logger.Verbose("Running Json request to {path} on {conn} with data {@data}", path, conn, config.data);

            dynamic result;
            using (_logger.DebugTimer("Running Json request to {path} on {conn}", path, conn).WithCallerName(nameof(CreateDataTableFromRequest)))
                result = JsonRequest<dynamic>(conn, path, config);
            DataTable resultDataTable = new DataTable();
            // The reply is read dynamically: "fields" holds the column names, "fieldTypes" is
            // indexed in parallel with them, and "data" holds one array of values per row.
            if (result.fields != null)
            {
                string col;
                foreach (var field in result.fields ?? new string[0])
                {
                    col = field;
                    if (resultDataTable.Columns.Contains(col))
                    {
                        // A repeated name gets the current column count as a suffix. For example,
                        // fields ["Id","Name","Id"] produce the columns Id, Name and Id_2.
                        col = col + "_" + resultDataTable.Columns.Count;
                    }
                    var dataColumn = resultDataTable.Columns.Add(col);


                    // The type is looked up by the new column's position. A null or unlisted type
                    // name leaves the column's default DataType, which is string.
                    var fieldType = (string)result.fieldTypes[resultDataTable.Columns.IndexOf(dataColumn)];
                    if (fieldType != null)
                        switch (fieldType)
                        {
                            case "String":
                                dataColumn.DataType = typeof(string);
                                break;
                            case "Int32":
                                dataColumn.DataType = typeof(int);
                                break;
                            case "Int64":
                                dataColumn.DataType = typeof(long);
                                break;
                            case "Double":
                            // Both Double and Decimal become double columns.
                            case "Decimal":
                                dataColumn.DataType = typeof(double);
                                break;
                            case "Boolean":
                                dataColumn.DataType = typeof(bool);
                                break;
                            case "DateTime":
                                dataColumn.DataType = typeof(DateTime);
                                break;
                        }
                }
            }

            if (result.data != null)
            {
                foreach (var row in result.data)
                {

                    var newRow = resultDataTable.NewRow();
                    int i = 0;
                    // Values are placed by position; the counter i follows the column order set up
                    // above.
                    foreach (var f in row)
                    {
                        // The switch is on the CLR type name of the column, not on the service's
                        // field type, so only the listed names take effect.
                        var type = resultDataTable.Columns[i].DataType.Name;
                        object val = f;
                        string s = f;
                        // Null or empty values are skipped, so those cells keep the DBNull that
                        // NewRow puts in them.
                        if (!string.IsNullOrEmpty(s))
                        {
                            switch (type)
                            {
                                case "String":
                                    val = s;
                                    break;
                                case "Int32":
                                    val = int.Parse(s);
                                    break;
                                case "Int64":
                                    val = long.Parse(s);
                                    break;
                                case "Double":
                                case "Decimal":
                                    // double.Parse reads the culture-neutral JSON text; it and bool.Parse
                                    // throw on text they cannot read. DateTime alone falls back to
                                    // the raw value when parsing fails.
                                    val = double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                                    break;
                                case "Boolean":
                                    val = bool.Parse(s);
                                    break;
                                case "DateTime":
                                    // TryParse uses the current culture here, unlike the
                                    // invariant-culture double parse.
                                    if (DateTime.TryParse(s, out DateTime dt))
                                        val = dt;
                                    break;
                            }
                            newRow[i] = val;
                        }
                        i++;
                    }

                    resultDataTable.Rows.Add(newRow);
                }
            }
            return resultDataTable;
        }



        /// <summary>
        /// Applies the same model rename as GetGlobalVariables for a connection with the model-name
        /// property, reading the variable set through its cache.
        /// </summary>
        public override void UpdateRenamedConnection(Connection Conn)
        {
            _logger.Verbose("UpdateRenamedConnection for {Conn}", Conn);
            if (Conn.Properties.TryGetValue("XL3_LORDANOR_MODEL_NAME", out string lordanorModelName))
            {
                _logger.Verbose("UpdateRenamedConnection lordanorModelName = {lordanorModelName}", lordanorModelName);
                if (GetGlobalVariables(Conn).TryGetValue(lordanorModelName, out string modelName) && !string.IsNullOrEmpty(modelName))
                {
                    _logger.Verbose("UpdateRenamedConnection new lordanorModelName = {modelName}", modelName);
                    // Model name has been renamed, update on the connection directly.
                    Conn.Cube = new StringVariable(modelName);
                }
            }
        }

        public override void RebuildQuery(ITableQuery Query)
        {
            // A SqlQuery is left untouched; every other query type is passed to the base
            // implementation.
            if (Query is SqlQuery)
            {
                // We've already generated correct SQL, so don't do anything
            }
            else
                base.RebuildQuery(Query);

        }

    }
}
