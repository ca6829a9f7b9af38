/*
 * Connects to Salesforce through its REST API and serves the program's relational-accessor calls:
 * listing objects and fields, running SOQL queries, reading field picklists, and listing,
 * describing and running saved analytics reports. Each connection logs in once with the OAuth
 * password grant, picks the highest API version and loads that version's resource paths; all three
 * are cached per connection key in a shared concurrent dictionary and reused by later calls. The
 * Request and RequestArray helpers send GET or POST requests with the bearer token and turn error
 * payloads into exceptions. Query readers push headers and then rows into a RowsetReaderHandler in
 * a fixed Begin/Headers/Data/End order.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Salesforce
{
    /// <summary>
    /// Implements IRelationalAccessor over the REST API; members this source cannot support throw
    /// NotImplementedException or return empty or false answers.
    /// </summary>
    public class DataAccessor : IRelationalAccessor
    {
        private const string clientid = @"YOUR_CLIENT_ID";
        private const string clientsecret = @"YOUR_CLIENT_SECRET";
        /// <summary>
        /// Default login host, used when the connection names no server, and also the template
        /// whose login label is replaced by a short server name.
        /// </summary>
        private const string loginDomain = "https://login.salesforce.com";

        /// <summary>
        /// Culture handed to SqlGenerator when turning a table query into command text.
        /// </summary>
        private CultureInfo _currentCulture;
        /// <summary>
        /// Sends every HTTP call in this class, including the token request.
        /// </summary>
        private TalmeVio.IHttpClient _httpClient;
        /// <summary>
        /// Cache of login, API version and service paths, keyed by the connection key, so each
        /// connection logs in only once until one of the clearing methods empties it.
        /// </summary>
        private ConcurrentDictionary<string, SalesforceInfomation> _infos;

        /// <summary>
        /// Holds what one login produces: the OAuth token and instance URL, the chosen API version,
        /// and the resource paths for that version.
        /// </summary>
        private class SalesforceInfomation
        {
            internal OAuthResponse Auth { get; set; }
            internal VersionInfo Version { get; set; }
            internal DataServices Services { get; set; }
        }

        public bool StopImpersonatingDuringDataAccess { get; set; }

        /// <summary>
        /// If no client is passed, one is taken from Net.GetIHttpClient; the cache starts empty and
        /// fills lazily on first use of each connection.
        /// </summary>
        public DataAccessor(CultureInfo currentCulture, TalmeVio.IHttpClient client = null)
        {
            _currentCulture = currentCulture;
            _httpClient = client ?? Net.GetIHttpClient(true, false);
            _infos = new ConcurrentDictionary<string, SalesforceInfomation>();
        }

        /// <summary>
        /// Returns the cached token for the connection and logs in first if the key is absent. If
        /// two threads ask for a new key at once, ConcurrentDictionary.GetOrAdd may run
        /// InitialiseConnection more than once, but only one result is stored.
        /// </summary>
        private OAuthResponse GetAuth(RelationalConnection conn)
        {
            return _infos.GetOrAdd(conn.GetConnectionKey(), k => InitialiseConnection(conn)).Auth;
        }

        /// <summary>
        /// Same lookup as GetAuth but returns the resource paths, such as SObjects, Query and
        /// Analytics, that other methods prefix onto their request paths.
        /// </summary>
        private DataServices GetService(RelationalConnection conn)
        {
            return _infos.GetOrAdd(conn.GetConnectionKey(), k => InitialiseConnection(conn)).Services;
        }

        /// <summary>
        /// Performs the full login: it builds the token URL, posts the password grant, then reads
        /// the version list and the service paths for the newest version. Any OAuth or API error
        /// surfaces as an ApplicationException, and nothing is cached here; the caller stores the
        /// result.
        /// </summary>
        private SalesforceInfomation InitialiseConnection(RelationalConnection conn)
        {
            string url;
            // With no server set, the default login host is used.
            if (conn.Server.IsNullOrEmpty())
            {
                url = loginDomain;
            }
            else if (conn.Server.StartsWith("https://"))
            {
                // A server given as a full https URL is used as is, only passed through the URI
                // check.
                Net.SanitizeUri(conn.Server);
                url = conn.Server;
            }
            else
            {
                Net.SanitizeHost(conn.Server);
                // Otherwise the server is taken as a short name: for a server of test, the login
                // label in the default host becomes test, giving the test subdomain of the same
                // domain.
                url = loginDomain.Replace("login", conn.Server);
            }
            // A trailing slash is trimmed so that appending the token path does not produce a
            // double slash.
            if (url.EndsWith("/")) { url = url.Substring(0, url.Length - 1); }
            url += "/services/oauth2/token";
            // The password grant sends the app's client id and secret together with the user name
            // and password the user was prompted for.
            var content = new FormUrlEncodedContent(new Dictionary<string, string>() {
                { "client_id", clientid },
                { "client_secret", clientsecret },
                { "grant_type", "password" },
                { "username", conn.PromptedUserID },
                { "password", conn.PromptedPassword },
            });

            string responseText;
            var uri = new Uri(url);
            Net.SanitizeUri(uri);

            // Blocks on the async send; the response is disposed once its body has been read as
            // text.
            using (var response = _httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Post, uri) { Content = content }).Result)
            {
                responseText = response.Content.ReadAsStringAsync().Result;
            }
            // A failed login still returns JSON, so success is judged by the error field rather
            // than by the HTTP status.
            var auth = JsonConvert.DeserializeObject<OAuthResponse>(responseText);

            if (!string.IsNullOrEmpty(auth.Error))
            {
                throw new ApplicationException(auth.Error + " - " + auth.ErrorDescription);
            }

            // The version list is sorted with System.Version, so the order is numeric: 58.0 ranks
            // above 9.0, whereas a plain string sort would put 9.0 last. Last() then takes the
            // highest and throws if the list is empty.
            var version = RequestArray<VersionInfo>(auth, "/services/data")
                .OrderBy(v => new Version(v.Version))
                .Last();

            // The chosen version's URL returns the map of resource paths that GetService hands
            // out.
            var serv = Request<DataServices>(auth, version.Url);

            return new SalesforceInfomation() { Auth = auth, Version = version, Services = serv };
        }

        /// <summary>
        /// Convenience overload that looks up or creates the connection's token, then delegates to
        /// the token-based overload.
        /// </summary>
        private T Request<T>(RelationalConnection conn, string path, object content = null)
            where T : SalesforceResponse
        {
            var auth = GetAuth(conn);
            return Request<T>(auth, path, content);
        }
        /// <summary>
        /// Sends the request and deserializes a single object. The API wraps some replies, errors
        /// among them, in a JSON array, so a reply starting with [ is read as an array and only its
        /// first element is kept. A non-empty ErrorCode becomes an ApplicationException.
        /// </summary>
        private T Request<T>(OAuthResponse auth, string path, object content = null)
            where T : SalesforceResponse
        {
            var responseText = Response(auth, path, content);

            T value;
            if (!string.IsNullOrEmpty(responseText) && responseText[0] == '[')
            {
                // An empty array yields null here, and the null-conditional check below then lets
                // null through to the caller.
                value = JsonConvert.DeserializeObject<T[]>(responseText).FirstOrDefault();
            }
            else
            {
                value = JsonConvert.DeserializeObject<T>(responseText);
            }
            if (!string.IsNullOrEmpty(value?.ErrorCode))
            {
                throw new ApplicationException(value.ErrorCode + " - " + value.Message);
            }
            return value;
        }

        /// <summary>
        /// Connection-based overload of RequestArray; looks up the token, then delegates.
        /// </summary>
        private T[] RequestArray<T>(RelationalConnection conn, string path, object content = null)
            where T : SalesforceResponse
        {
            var auth = GetAuth(conn);
            return RequestArray<T>(auth, path, content);
        }

        /// <summary>
        /// For endpoints that always answer with a JSON array. Every element is scanned and the
        /// first one carrying an ErrorCode is thrown as an ApplicationException.
        /// </summary>
        private T[] RequestArray<T>(OAuthResponse auth, string path, object content = null)
            where T : SalesforceResponse
        {
            var responseText = Response(auth, path, content);
            var value = JsonConvert.DeserializeObject<T[]>(responseText);
            var error = value.FirstOrDefault(o => !string.IsNullOrEmpty(o.ErrorCode));
            if (error != null)
            {
                throw new ApplicationException(error.ErrorCode + " - " + error.Message);
            }
            return value;
        }

        /// <summary>
        /// A non-null body means POST and a null body means GET; no other method is used.
        /// </summary>
        private string Response(OAuthResponse auth, string path, object content)
        {
            if (content != null)
            {
                return PostResponse(auth, path, content);
            }
            else
            {
                return GetResponse(auth, path);
            }
        }

        /// <summary>
        /// Sends a GET with the bearer token and returns the raw body text whatever the status
        /// code; error detection is left to the callers' deserialization.
        /// </summary>
        string GetResponse(OAuthResponse auth, string path)
        {
            var request = CreateRequest(auth, path);
            request.Method = HttpMethod.Get;

            using (var response = _httpClient.SendAsync(request).Result)
            {
                return response.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>
        /// Sends a POST with either a form body or a JSON body and returns the raw response text.
        /// </summary>
        private string PostResponse(OAuthResponse auth, string path, object content)
        {
            var request = CreateRequest(auth, path);
            request.Method = HttpMethod.Post;
            // Key/value string pairs are sent form-encoded; any other object is serialized to
            // JSON.
            if (content is IEnumerable<KeyValuePair<string, string>>)
            {
                request.Content = new FormUrlEncodedContent(content as IEnumerable<KeyValuePair<string, string>>);
            }
            else
            {
                var jsonString = JsonConvert.SerializeObject(content);
                request.Content = new StringContent(jsonString);
                // StringContent defaults to a text/plain content type, so the header is replaced
                // with a JSON one before sending.
                request.Content.Headers.Remove("Content-Type");
                request.Content.Headers.Add("Content-Type", "application/json; charset=utf-8");
            }
            using (var response = _httpClient.SendAsync(request).Result)
            {
                var responseText = response.Content.ReadAsStringAsync().Result;
                return responseText;
            }
        }

        /// <summary>
        /// The path is appended straight onto the instance URL, so it must be a server-relative
        /// path beginning with a slash, like the resource paths returned by the API.
        /// </summary>
        private HttpRequestMessage CreateRequest(OAuthResponse auth, string path)
        {
            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(auth.InstanceUrl + path),
            };
            Net.SanitizeUri(request.RequestUri);

            // Every API call carries the OAuth access token from the login as a bearer token.
            request.Headers.Add("Authorization", "Bearer " + auth.AccessToken);
            return request;
        }

        #region IRelationalAccessor
        public object Settings
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// Clearing the cache forces a fresh login and version lookup on the next call for any
        /// connection.
        /// </summary>
        public void CloseConnections()
        {
            _infos.Clear();
        }

        /// <summary>
        /// Empties the whole cache, not only the entry for Conn.
        /// </summary>
        public void CloseConnection(RelationalConnection Conn)
        {
            _infos.Clear();
        }

        /// <summary>
        /// Has the same effect as CloseConnections: the cached logins are dropped.
        /// </summary>
        public void ClearCache()
        {
            _infos.Clear();
        }

        public void RebuildQuery(ITableQuery Query)
        {
        }

        public Type GetCalculationDataType(CalculationTypes calcType)
        {
            throw new NotImplementedException();
        }

        public List<Dictionary<string, string>> GetTables(ITableQuery Query)
        {
            return GetTables(Query.RelationalConnection);
        }

        /// <summary>
        /// Lists every sObject the user can see as one row each, with its API name in
        /// XL3_TABLE_NAME and its display label in XL3_TABLE_CAPTION.
        /// </summary>
        public List<Dictionary<string, string>> GetTables(RelationalConnection conn)
        {
            var listTables = GetService(conn).SObjects;
            var response = Request<SObjectsMetadata>(conn, listTables);
            var result = new List<Dictionary<string, string>>();
            foreach (var s in response.SObjects)
            {
                result.Add(new Dictionary<string, string>()
                {
                    { "XL3_TABLE_NAME", s.Name },
                    { "XL3_TABLE_CAPTION", s.Label },
                });
            }
            return result;
        }


        /// <summary>
        /// Casts to TableQuery, so any other ITableQuery type throws InvalidCastException.
        /// </summary>
        public RowsetSchema GetColumns(ITableQuery query)
        {
            var tq = (TableQuery)query;
            return GetColumns(query.RelationalConnection, tq.Table);
        }
        /// <summary>
        /// Describes one sObject and turns each field into a schema column, numbered by its
        /// position in the describe reply. A field with an empty label falls back to its API name
        /// as caption.
        /// </summary>
        public RowsetSchema GetColumns(RelationalConnection conn, string table)
        {
            var listColumns = GetService(conn).SObjects + "/" + table + "/describe";
            var response = Request<SObjectsMetadata.SObjectMetadata>(conn, listColumns);
            var result = new RowsetSchema();
            for (var i = 0; i < response.Fields.Length; i++)
            {
                var col = response.Fields[i];
                DataTypes type = GetType(col.Type);
                result.Add(new RowsetSchemaColumn(i, col.Name, string.IsNullOrEmpty(col.Label) ? col.Name : col.Label, type));
            }
            return result;
        }

        /// <summary>
        /// Maps a field type name to the program's data types by exact lowercase match; any other
        /// name, such as percent, falls to String.
        /// </summary>
        static DataTypes GetType(string sfType)
        {
            switch (sfType)
            {
                case "currency": return DataTypes.Numeric;
                case "int": return DataTypes.Numeric;
                case "double": return DataTypes.Numeric;
                case "boolean": return DataTypes.Boolean;
                case "datetime": return DataTypes.DateTime;
                case "date": return DataTypes.DateTime;
                default: return DataTypes.String;
            }
        }

        public RowsetSchema GetParameters(ITableQuery Query)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Passes no row limit.
        /// </summary>
        public string GetCommandText(ITableQuery query)
        {
            return GetCommandText(query, null);
        }

        /// <summary>
        /// There are no query parameters to strip for this source, so this is identical to
        /// GetCommandText.
        /// </summary>
        public string GetCommandTextWithoutParameters(ITableQuery Query)
        {
            return GetCommandText(Query);
        }

        /// <summary>
        /// A stored report is identified by its Id alone; any other query is rendered as SOQL by
        /// SqlGenerator, with the optional row limit.
        /// </summary>
        public string GetCommandText(ITableQuery query, int? limit)
        {
            if (query is QueryStoredInDataSource)
            {
                return (query as QueryStoredInDataSource).Id;
            }
            else
            {
                return new SqlGenerator(_currentCulture).GenerateSql(query, limit);
            }
        }

        public string GetCommandText(RelationalConnection Conn, CustomInstruction Instruction)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs a full login outside the cache, so wrong credentials throw here, and then reports
        /// one fixed catalog named Salesforce. The login result is not kept.
        /// </summary>
        public List<Dictionary<string, string>> GetDatabases(RelationalConnection conn)
        {
            InitialiseConnection(conn);
            var result = new List<Dictionary<string, string>>();
            result.Add(new Dictionary<string, string>() { { "CATALOG_NAME", "Salesforce" } });
            return result;
        }

        public bool TryGetPivotDataDefinition(RelationalConnection Conn, out TalmeVio.Data.PivotDefinition.Database Db)
        {
            Db = null;
            return false;
        }

        /// <summary>
        /// Wraps the text as a SqlInstruction; nothing is sent until it is executed.
        /// </summary>
        public CustomInstruction CreateInstruction(string InstructionText)
        {
            return new TalmeVio.Data.Access.SqlInstruction(InstructionText);
        }

        public int ExecuteNonQuery(RelationalConnection Conn, CustomInstruction Instruction)
        {
            throw new NotImplementedException();
        }

        public int ExecuteNonQuery(RelationalConnection Conn, string Sql)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Stored queries run either as a report or as a report picklist, depending on UsePicklist.
        /// Other queries are turned into SOQL text and run through the string overload.
        /// </summary>
        public void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
        {
            if (Query is QueryStoredInDataSource qsids)
            {
                if (qsids.UsePicklist)
                {
                    ExecutePicklistQueryReader(qsids, Handler);
                }
                else
                {
                    ExecuteReportQueryReader(qsids, Handler);
                }
            }
            else
            {
                var sql = GetCommandText(Query);
                ExecuteQueryReader(Query.RelationalConnection, sql, Handler);
            }
        }

        /// <summary>
        /// Command text of the form picklist:Table.Column reads a field's picklist values, and any
        /// other text is sent as SOQL. The prefix is matched case-insensitively: picklist:
        /// Account.Industry is trimmed to Account.Industry and splits into table Account and column
        /// Industry. Without a dot it throws, and parts after a second dot are ignored.
        /// </summary>
        public void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
        {
            if (CommandText.StartsWith("picklist:", StringComparison.InvariantCultureIgnoreCase))
            {
                var tblCol = CommandText.Substring("picklist:".Length).Trim();
                if (tblCol.IndexOf('.') == -1) { throw new ArgumentException("Invalid Table.Column"); }
                var parts = tblCol.Split('.');
                ExecutePicklistQueryReader(Conn, parts[0], parts[1], Handler);
            }
            else
            {
                ExecuteSoqlQueryReader(Conn, CommandText, Handler);
            }
        }

        /// <summary>
        /// Describes the table and emits its field's picklist as two columns, Value and Label. The
        /// field name must match exactly, case included, or an ArgumentException is thrown.
        /// </summary>
        void ExecutePicklistQueryReader(RelationalConnection Conn, string table, string column, RowsetReaderHandler Handler)
        {
            var listColumns = GetService(Conn).SObjects + "/" + table + "/describe";
            var sobjMeta = Request<SObjectsMetadata.SObjectMetadata>(Conn, listColumns);
            if (sobjMeta == null) { throw new ArgumentException("Invalid Table.Column"); }
            var fld = sobjMeta.Fields.FirstOrDefault(f => f.Name == column);
            if (fld == null) { throw new ArgumentException("Invalid Table.Column"); }

            var vals = fld.PicklistValues;

            // The Value column's type is guessed from the first picklist entry alone, and every
            // row is converted with that type. An empty picklist keeps String, still emits both
            // headers and sends no rows.
            var dt = DataTypes.String;
            if (vals.Length > 0)
            {
                double dblVal;
                string strVal;
                bool boolVal;
                DateTime dtVal;
                dt = TalmeVio.Data.Access.ReaderHelper.GetValue(vals[0].Value, out dblVal, out boolVal, out dtVal, out strVal);
            }

            // Handler calls follow a fixed order: OnBegin, then optional header callbacks, then
            // optional data callbacks, then OnEnd.
            Handler.OnBegin();
            if (Handler.ReadHeaders)
            {
                Handler.OnBeforeHeaders();
                Handler.OnHeader(new RowsetColumn(0, "Value", "Value", dt, 0));
                Handler.OnHeader(new RowsetColumn(1, "Label", "Label", DataTypes.String, 0));
                Handler.OnAfterHeaders();
            }
            if (Handler.ReadData)
            {
                Handler.OnBeforeData();
                for (var r = 0; r < vals.Length; r++)
                {
                    switch (dt)
                    {
                        case DataTypes.Numeric:
                            Handler.OnData(0, r, GetNumber(vals[r].Value));
                            break;
                        case DataTypes.DateTime:
                            Handler.OnData(0, r, ReaderHelper.GetDateTime(vals[r].Value));
                            break;
                        case DataTypes.Boolean:
                            Handler.OnData(0, r, ReaderHelper.GetBoolean(vals[r].Value));
                            break;
                        case DataTypes.String:
                        default:
                            Handler.OnData(0, r, ReaderHelper.GetString(vals[r].Value));
                            break;
                    }
                    // Labels are always sent as strings, whatever type the Value column has.
                    Handler.OnData(1, r, ReaderHelper.GetString(vals[r].Label));
                }
                Handler.OnAfterData();
            }
            Handler.OnEnd();
        }

        /// <summary>
        /// Runs a SOQL query through the query resource, with the text URL-escaped into the q
        /// parameter, and streams every page of results to the handler.
        /// </summary>
        void ExecuteSoqlQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
        {
            var url = GetService(Conn).Query + "/?q=" + Uri.EscapeDataString(CommandText);
            var result = Request<QueryResponse>(Conn, url);

            // Column types are inferred from the first record's values only. With no records no
            // column headers are sent, though OnBeforeHeaders and OnAfterHeaders still fire.
            var cols = new List<RowsetColumn>();
            Handler.OnBegin();
            if (Handler.ReadHeaders) { Handler.OnBeforeHeaders(); }
            if (result.TotalSize > 0)
            {
                var d = 0;
                foreach (var v in result.Records[0].Values)
                {
                    double dbl;
                    bool boo;
                    DateTime tme;
                    string str;
                    var dataType = ReaderHelper.GetValue(v.Value, out dbl, out boo, out tme, out str);
                    var col = new RowsetColumn(d, v.Key, v.Key, dataType, 0);
                    cols.Add(col);
                    if (Handler.ReadHeaders)
                    {
                        Handler.OnHeader(col);
                    }
                    d++;
                }
            }
            if (Handler.ReadHeaders) { Handler.OnAfterHeaders(); }
            if (Handler.ReadData)
            {
                Handler.OnBeforeData();
                // r counts rows across all pages, so the second page continues numbering where the
                // first stopped: 2000 rows on page one make page two start at row 2000.
                var r = 0;
                while (result != null)
                {
                    for (var rec = 0; rec < result.Records.Length; rec++)
                    {
                        // Despite its name, row is the column index; a record's values are matched
                        // to columns by position.
                        for (var row = 0; row < result.Records[rec].Values.Count; row++)
                        {
                            switch (cols[row].DataType)
                            {
                                case DataTypes.Numeric:
                                    Handler.OnData(row, r, GetNumber(result.Records[rec].Values[row]));
                                    break;
                                case DataTypes.DateTime:
                                    Handler.OnData(row, r, ReaderHelper.GetDateTime(result.Records[rec].Values[row]));
                                    break;
                                case DataTypes.Boolean:
                                    Handler.OnData(row, r, ReaderHelper.GetBoolean(result.Records[rec].Values[row]));
                                    break;
                                case DataTypes.String:
                                default:
                                    Handler.OnData(row, r, ReaderHelper.GetString(result.Records[rec].Values[row]));
                                    break;
                            }
                        }
                        r++;
                    }
                    // Paging stops when the reply says it is done or gives no next URL. Otherwise
                    // the next URL, a server-relative path, is fetched with the same token.
                    if (result.Done || result.NextRecordsUrl.IsNullOrEmpty())
                    {
                        result = null;
                    }
                    else
                    {
                        result = Request<QueryResponse>(Conn, result.NextRecordsUrl);
                    }
                }
                Handler.OnAfterData();
            }
            Handler.OnEnd();
        }

        public void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action)
        {
            throw new NotImplementedException();
        }

        public QueryTypes GetUsableQueryTypes(RelationalConnection conn)
        {
            return QueryTypes.Collection;
        }

        /// <summary>
        /// Builds an ODBC-style string holding only the server; withCredentials is ignored and no
        /// credentials are added.
        /// </summary>
        public string GetConnectionString(RelationalConnection conn, bool withCredentials)
        {

            return new System.Data.Odbc.OdbcConnectionStringBuilder()
            {
                ["server"] = conn.Server
            }.ToString();
        }

        public string GetOleDbOrOdbcConnectionString(RelationalConnection conn, bool withCredentials)
        {
            throw new NotImplementedException();
        }

        public DbConnection GetDbConnection(RelationalConnection conn)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Delegates to GetDbConnection, which throws for this source, so this never returns a
        /// connection.
        /// </summary>
        public DbConnection GetOpenDbConnection(RelationalConnection Conn)
        {
            var conn = GetDbConnection(Conn);
            conn.Open();
            return conn;
        }

        public string GetManagedProviderType(RelationalConnection Conn)
        {
            return null;
        }

        /// <summary>
        /// Of the properties asked about, only STORED_QUERIES is reported as supported, which makes
        /// the caller offer saved analytics reports.
        /// </summary>
        public bool GetProviderSupportsProp(RelationalConnection Conn, string Prop)
        {
            switch (Prop)
            {
                case "QUERY_MODIFIER": return false;
                case "EXPR_IN_SUB_SELECT": return false;
                case "REL_CALC_TYPES": return false;
                case "REL_HAS_DATABASES": return false;
                case "STORED_QUERIES": return true;
                default: return false;
            }
        }

        /// <summary>
        /// Reads the analytics resource to find the report-list path, then lists every report as an
        /// ID and CAPTION row.
        /// </summary>
        public List<Dictionary<string, string>> GetStoredQueries(RelationalConnection conn)
        {
            var svcs = GetService(conn);
            var analInfo = Request<AnalyticsInformation>(conn, svcs.Analytics);
            var list = RequestArray<AnalyticsReport>(conn, analInfo.Report);
            var result = new List<Dictionary<string, string>>();
            foreach (var v in list)
            {
                var row = new Dictionary<string, string>();
                row.Add("ID", v.Id);
                row.Add("CAPTION", v.Name);
                result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Writes the data type's enum number in invariant culture, which is the form the parameter
        /// schema rows carry in DATA_TYPE.
        /// </summary>
        private static string DtToStr(DataTypes dt)
        {
            return ((int)dt).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Converts a type name to the enum number in one step, with unknown names yielding the
        /// String number.
        /// </summary>
        private static string DtStrToStr(string sfType)
        {
            return DtToStr(GetType(sfType));
        }

        /// <summary>
        /// Describes a report and offers one optional parameter row per filter it allows: scope,
        /// division, each standard filter and each filterable category column. All rows carry the
        /// report's id in ID. The TYPE values are the same strings that ExecuteReportQueryReader
        /// switches on when the report is run.
        /// </summary>
        public List<Dictionary<string, string>> GetStoredQueryParameters(QueryStoredInDataSource Query)
        {
            var descUrl = GetService(Query.RelationalConnection).Analytics + "/reports/" + Query.Id + "/describe";
            var desc = Request<AnalyticsReportDescription>(Query.RelationalConnection, descUrl);
            var result = new List<Dictionary<string, string>>();
            if (desc.TypeMetadata.ScopeInfo != null)
            {
                var row = new Dictionary<string, string>();
                row.Add("ID", desc.Metadata.Id);
                row.Add("DATA_TYPE", DtToStr(DataTypes.String));
                row.Add("OPTIONAL", AccessorBase.BoolToSchemaString(true));
                row.Add("TYPE", "SCOPE");
                row.Add("NAME", "SCOPE");
                row.Add("CAPTION", "Scope");
                result.Add(row);
            }
            if (desc.TypeMetadata.DivisionInfo != null)
            {
                var row = new Dictionary<string, string>();
                row.Add("ID", desc.Metadata.Id);
                row.Add("DATA_TYPE", DtToStr(DataTypes.String));
                row.Add("OPTIONAL", AccessorBase.BoolToSchemaString(true));
                row.Add("TYPE", "DIVISION");
                row.Add("NAME", "DIVISION");
                row.Add("CAPTION", "Division");
                result.Add(row);
            }
            if (desc.TypeMetadata.StandardFilterInfos != null)
            {
                foreach (var filter in desc.TypeMetadata.StandardFilterInfos)
                {
                    var row = new Dictionary<string, string>();
                    row.Add("ID", desc.Metadata.Id);
                    row.Add("DATA_TYPE", DtStrToStr(filter.Value.Type));
                    row.Add("OPTIONAL", AccessorBase.BoolToSchemaString(true));
                    row.Add("TYPE", "STANDARD");
                    row.Add("NAME", filter.Key);
                    row.Add("CAPTION", GetStandardFilterCaption(filter.Key, filter.Value));
                    result.Add(row);
                }
            }
            if (desc.TypeMetadata.Categories != null)
            {
                // Column labels used in more than one category get the category label appended to
                // their caption, so they stay distinguishable.
                var duplicates = FindDuplicateColumnLabels(desc);

                foreach (var cat in desc.TypeMetadata.Categories)
                {
                    if (cat.Columns != null)
                    {
                        foreach (var col in cat.Columns)
                        {
                            if (col.Value.Filterable)
                            {
                                var row = new Dictionary<string, string>();
                                row.Add("ID", desc.Metadata.Id);
                                row.Add("DATA_TYPE", DtStrToStr(col.Value.DataType));
                                row.Add("OPTIONAL", AccessorBase.BoolToSchemaString(true));
                                row.Add("TYPE", "CATEGORY_COLUMN");
                                row.Add("NAME", col.Key);
                                row.Add("CAPTION", GetCategoryColumnCaption(cat, col.Value, duplicates));
                                result.Add(row);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the filters of a report that can offer a value list: scope and division whenever
        /// the report has them, and standard filters or filterable category columns only when their
        /// type is PICKLIST, matched case-insensitively. The PL_TYPE and PL_OBJ values are read
        /// back by the stored-query picklist reader.
        /// </summary>
        public List<Dictionary<string, string>> GetStoredQueryPicklists(QueryStoredInDataSource Query)
        {
            var descUrl = GetService(Query.RelationalConnection).Analytics + "/reports/" + Query.Id + "/describe";
            var desc = Request<AnalyticsReportDescription>(Query.RelationalConnection, descUrl);
            var result = new List<Dictionary<string, string>>();
            if (desc.TypeMetadata.ScopeInfo != null)
            {
                var row = new Dictionary<string, string>();
                row.Add("ID", desc.Metadata.Id);
                row.Add("PL_TYPE", "SCOPE");
                row.Add("PL_OBJ", "SCOPE");
                row.Add("PL_CAPTION", "Scope");
                result.Add(row);
            }
            if (desc.TypeMetadata.DivisionInfo != null)
            {
                var row = new Dictionary<string, string>();
                row.Add("ID", desc.Metadata.Id);
                row.Add("PL_TYPE", "DIVISION");
                row.Add("PL_OBJ", "DIVISION");
                row.Add("PL_CAPTION", "Division");
                result.Add(row);
            }
            if (desc.TypeMetadata.StandardFilterInfos != null)
            {
                foreach (var filter in desc.TypeMetadata.StandardFilterInfos)
                {
                    if (string.Equals(filter.Value.Type, "PICKLIST", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var row = new Dictionary<string, string>();
                        row.Add("ID", desc.Metadata.Id);
                        row.Add("PL_TYPE", "STANDARD");
                        row.Add("PL_OBJ", filter.Key);
                        row.Add("PL_CAPTION", GetStandardFilterCaption(filter.Key, filter.Value));
                        result.Add(row);
                    }
                }
            }
            if (desc.TypeMetadata.Categories != null)
            {
                var duplicates = FindDuplicateColumnLabels(desc);

                foreach (var cat in desc.TypeMetadata.Categories)
                {
                    if (cat.Columns != null)
                    {
                        foreach (var col in cat.Columns)
                        {
                            if (col.Value.Filterable
                                && string.Equals(col.Value.DataType, "PICKLIST", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var row = new Dictionary<string, string>();
                                row.Add("ID", desc.Metadata.Id);
                                row.Add("PL_TYPE", "CATEGORY_COLUMN");
                                row.Add("PL_OBJ", col.Key);
                                row.Add("PL_CAPTION", GetCategoryColumnCaption(cat, col.Value, duplicates));
                                result.Add(row);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Upper-cases the first character of the filter key; keys shorter than two characters are
        /// returned unchanged. For example, a key of closeDate gives CloseDate. The filter argument
        /// is not read.
        /// </summary>
        private static string GetStandardFilterCaption(string key, AnalyticsReportDescription.AnalyticsReportTypeMetadata.StandardFilterInfoMetadata filter)
        {
            if (key.Length >= 2) { return char.ToUpper(key[0]) + key.Substring(1); }
            return key;
        }

        /// <summary>
        /// Adds the category label in brackets only when the column label is in the duplicate set:
        /// a label Name that occurs under both Account and Opportunity shows as Name (Account) in
        /// the first category.
        /// </summary>
        private static string GetCategoryColumnCaption(AnalyticsReportDescription.AnalyticsReportTypeMetadata.CategoryMetadata cat, AnalyticsReportDescription.AnalyticsReportTypeMetadata.ColumnMetadata col, HashSet<string> dupes)
        {
            return col.Label + (dupes.Contains(col.Label) ? " (" + cat.Label + ")" : "");
        }

        /// <summary>
        /// Groups every column of every category by label and keeps the labels that occur more than
        /// once.
        /// </summary>
        private static HashSet<string> FindDuplicateColumnLabels(AnalyticsReportDescription repMeta)
        {
            return new HashSet<string>(repMeta.TypeMetadata.Categories
                        .SelectMany(cat => cat.Columns.Select(col => new { cat, col }))
                        .GroupBy(a => a.col.Value.Label)
                        .Where(colGrp => colGrp.Count() > 1)
                        .Select(colGrp => colGrp.Key));
        }


        /// <summary>
        /// Describes the report again and emits the value list named by PicklistType as two string
        /// columns. Scope uses Value and Label, while the other kinds use Name and Label. An
        /// unknown PicklistType sends only OnBegin and OnEnd.
        /// </summary>
        private void ExecutePicklistQueryReader(QueryStoredInDataSource Query, RowsetReaderHandler Handler)
        {
            var descUrl = GetService(Query.RelationalConnection).Analytics + "/reports/" + Query.Id + "/describe";
            var repMeta = Request<AnalyticsReportDescription>(Query.RelationalConnection, descUrl);
            Handler.OnBegin();
            switch (Query.PicklistType)
            {
                case "SCOPE":
                    {
                        if (Handler.ReadHeaders)
                        {
                            Handler.OnBeforeHeaders();
                            Handler.OnHeader(new RowsetColumn(0, "Value", "Value", DataTypes.String, 0));
                            Handler.OnHeader(new RowsetColumn(1, "Label", "Label", DataTypes.String, 0));
                            Handler.OnAfterHeaders();
                        }
                        if (Handler.ReadData)
                        {
                            var vals = repMeta.TypeMetadata.ScopeInfo.Values;
                            Handler.OnBeforeData();
                            for (var r = 0; r < vals.Length; r++)
                            {
                                Handler.OnData(0, r, vals[r].Value);
                                Handler.OnData(1, r, vals[r].Label);
                            }
                            Handler.OnAfterData();
                        }
                    }
                    break;
                case "DIVISION":
                    {
                        if (Handler.ReadHeaders)
                        {
                            Handler.OnBeforeHeaders();
                            Handler.OnHeader(new RowsetColumn(0, "Name", "Name", DataTypes.String, 0));
                            Handler.OnHeader(new RowsetColumn(1, "Label", "Label", DataTypes.String, 0));
                            Handler.OnAfterHeaders();
                        }
                        if (Handler.ReadData)
                        {
                            var vals = repMeta.TypeMetadata.DivisionInfo.Values;
                            Handler.OnBeforeData();
                            for (var r = 0; r < vals.Length; r++)
                            {
                                Handler.OnData(0, r, vals[r].Name);
                                Handler.OnData(1, r, vals[r].Label);
                            }
                            Handler.OnAfterData();
                        }
                    }
                    break;
                case "STANDARD":
                    {
                        // FirstOrDefault over key/value pairs returns a default pair when nothing
                        // matches, and its Key is null, which is what the next check tests for.
                        var filter = repMeta.TypeMetadata.StandardFilterInfos.FirstOrDefault(info => info.Key == Query.PicklistObject);
                        if (filter.Key == null) { throw new ArgumentException("No StandardFilterInfo for " + Query.PicklistObject); }

                        if (Handler.ReadHeaders)
                        {
                            Handler.OnBeforeHeaders();
                            Handler.OnHeader(new RowsetColumn(0, "Name", "Name", DataTypes.String, 0));
                            Handler.OnHeader(new RowsetColumn(1, "Label", "Label", DataTypes.String, 0));
                            Handler.OnAfterHeaders();
                        }
                        if (Handler.ReadData)
                        {
                            var vals = filter.Value.FilterValues;
                            Handler.OnBeforeData();
                            for (var r = 0; r < vals.Length; r++)
                            {
                                Handler.OnData(0, r, vals[r].Name);
                                Handler.OnData(1, r, vals[r].Label);
                            }
                            Handler.OnAfterData();
                        }
                    }
                    break;
                case "CATEGORY_COLUMN":
                    {
                        // All categories are searched and the first column whose key matches wins;
                        // a missing key leaves a default pair with a null Key.
                        var col = repMeta.TypeMetadata.Categories.SelectMany(cat => cat.Columns)
                            .FirstOrDefault(column => column.Key == Query.PicklistObject);
                        if (col.Key == null)
                        { throw new ArgumentException("No Column for " + Query.PicklistObject); }

                        if (Handler.ReadHeaders)
                        {
                            Handler.OnBeforeHeaders();
                            Handler.OnHeader(new RowsetColumn(0, "Name", "Name", DataTypes.String, 0));
                            Handler.OnHeader(new RowsetColumn(1, "Label", "Label", DataTypes.String, 0));
                            Handler.OnAfterHeaders();
                        }
                        if (Handler.ReadData)
                        {
                            var vals = col.Value.FilterValues;
                            Handler.OnBeforeData();
                            for (var r = 0; r < vals.Length; r++)
                            {
                                Handler.OnData(0, r, vals[r].Name);
                                Handler.OnData(1, r, vals[r].Label);
                            }
                            Handler.OnAfterData();
                        }
                    }
                    break;

            }
            Handler.OnEnd();
        }

        /// <summary>
        /// Runs a saved report: it takes the report's own metadata from the describe call, applies
        /// the query parameters as scope, division, standard filters and report filters, and posts
        /// that metadata back to the report's URL as JSON to get results. Only tabular reports are
        /// read; any other format throws.
        /// </summary>
        void ExecuteReportQueryReader(QueryStoredInDataSource Query, RowsetReaderHandler Handler)
        {
            var svcs = GetService(Query.RelationalConnection);
            var descUrl = svcs.Analytics + "/reports/" + Query.Id + "/describe";
            var repMeta = Request<AnalyticsReportDescription>(Query.RelationalConnection, descUrl).Metadata;
            var request = new AnalyticsReportRequest() { Metadata = repMeta };
            var stdFilters = new List<AnalyticsReportDescription.AnalyticsReportMetadata.StandardFilterMetadata>();
            var repFilters = new List<AnalyticsReportDescription.AnalyticsReportMetadata.FilterDetailMetadata>();
            var filterVals = new System.Text.StringBuilder();
            // filterOp is empty before the first category filter and becomes AND after it, so the
            // boolean expression never starts with an operator.
            var filterOp = "";
            foreach (var param in Query.Parameters)
            {
                switch (param.Type)
                {
                    case "SCOPE":
                        repMeta.Scope = GetValueOrFirst<string>(param.Variable);
                        break;
                    case "DIVISION":
                        repMeta.Division = GetValueOrFirst<string>(param.Variable);
                        break;
                    case "STANDARD":
                        switch (param.DataType)
                        {
                            case DataTypes.Numeric:
                                AddStandardFilters<double>(param, stdFilters, this.ParameterToString);
                                break;
                            case DataTypes.DateTime:
                                AddStandardFilters<DateTime>(param, stdFilters, this.ParameterToString);
                                break;
                            case DataTypes.Boolean:
                                AddStandardFilters<bool>(param, stdFilters, this.ParameterToString);
                                break;
                            case DataTypes.String:
                            default:
                                AddStandardFilters<string>(param, stdFilters, this.ParameterToString);
                                break;
                        }
                        break;
                    case "CATEGORY_COLUMN":
                        // pos records how many report filters existed before this parameter, so
                        // its own filters are the ones from pos onward.
                        var pos = repFilters.Count;
                        switch (param.DataType)
                        {
                            case DataTypes.Numeric:
                                AddReportFilters<double>(param, repFilters, this.ParameterToString);
                                break;
                            case DataTypes.DateTime:
                                AddReportFilters<DateTime>(param, repFilters, this.ParameterToString);
                                break;
                            case DataTypes.Boolean:
                                AddReportFilters<bool>(param, repFilters, this.ParameterToString);
                                break;
                            case DataTypes.String:
                            default:
                                AddReportFilters<string>(param, repFilters, this.ParameterToString);
                                break;
                        }
                        // Filters are referred to by their 1-based position. A parameter with one
                        // value adds its number, and one with several values adds them ORed in
                        // brackets. For example, one value and then two values give 1 AND (2 OR
                        // 3). A parameter that added no filters adds nothing to the expression.
                        if (repFilters.Count != pos)
                        {
                            if (repFilters.Count - pos == 1)
                            {
                                filterVals.Append(filterOp + repFilters.Count.ToString(CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                var pfx = "";
                                filterVals.Append(filterOp + "(");
                                for (var i = pos; i < repFilters.Count; i++)
                                {
                                    filterVals.Append(pfx + (i + 1).ToString(CultureInfo.InvariantCulture));
                                    pfx = " OR ";
                                }
                                filterVals.Append(")");
                            }
                            filterOp = " AND ";
                        }
                        break;
                }
            }
            // Standard filters in the report's metadata are replaced only when at least one was
            // given, so otherwise the report's own settings stay.
            if (stdFilters.Count > 0) { repMeta.StandardFilters = stdFilters.ToArray(); }
            if (repFilters.Count > 0)
            {
                // The filters and the boolean expression that numbers them are set together, so
                // the numbers always refer to this array.
                repMeta.ReportFilters = repFilters.ToArray();
                repMeta.ReportBooleanFilter = filterVals.ToString();
            }

            var resultsUrl = svcs.Analytics + "/reports/" + Query.Id;
            var results = Request<AnalyticsReportResults>(Query.RelationalConnection, resultsUrl, request);

            if (repMeta.ReportFormat == "TABULAR")
            {
                ReadTabularResults(Handler, results);
            }
            else
            {
                throw new NotImplementedException("Can not base a table on a " + repMeta.ReportType?.ToString());
            }
        }

        /// <summary>
        /// Returns the value of a single-valued variable, or the first element of an array
        /// variable. An empty or null array, or a variable of another type, gives default(T).
        /// </summary>
        T GetValueOrFirst<T>(IVariable v)
        {
            if (v is IVariable<T> value1) { return value1.Value; }

            if (v is IVariable<T[]> list)
            {
                var vals = list.Value;
                if (vals != null && vals.Length > 0) { return vals[0]; }
            }
            return default(T);
        }


        /// <summary>
        /// The ParameterToString overloads are passed as Func&lt;T, string&gt;, and the compiler
        /// picks the overload whose parameter type matches T.
        /// </summary>
        private string ParameterToString(string s)
        {
            return s;
        }
        private string ParameterToString(double d)
        {
            // Invariant culture keeps a dot as the decimal separator: 1234.5 becomes 1234.5 even
            // under a culture that writes 1234,5.
            return d.ToString(CultureInfo.InvariantCulture);
        }

        private string ParameterToString(DateTime dt)
        {
            // Writes dates as year-month-day with 24-hour time and no zone, for example 2020-03-07
            // 14:05:00.
            return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private string ParameterToString(bool b)
        {
            // bool.ToString gives True or False; lower-casing gives true or false.
            return b.ToString().ToLower();
        }

        /// <summary>
        /// Maps the search type and comparison operator to the report filter operator names. Exact
        /// uses the comparison operator, while starts-with, contains and not-contains ignore it. An
        /// Exact with any other comparison, or any other search type, throws. Nullable .Value
        /// throws InvalidOperationException if either is null.
        /// </summary>
        private string GetOperator(QueryStoredInDataSource.Parameter p)
        {
            switch (p.SearchStringType.Value)
            {
                case SearchStringTypes.Exact:
                    switch(p.Operator.Value)
                    {
                        case ComparisonOperators.EqualTo: return "equals";
                        case ComparisonOperators.LessThan: return "lessThan";
                        case ComparisonOperators.GreaterThan: return "greaterThan";
                        case ComparisonOperators.LessThanOrEqualTo: return "lessOrEqual";
                        case ComparisonOperators.GreaterThanOrEqualTo: return "greaterOrEqual";
                        case ComparisonOperators.NotEqualTo: return "notEqual";
                    }
                    break;
                case SearchStringTypes.StartsWith: return "startsWith";
                case SearchStringTypes.Contains: return "contains";
                case SearchStringTypes.NotContains: return "notContain";
            }
            throw new NotImplementedException("Could not get Operator for " + p.Operator.Value + ", " + p.SearchStringType.Value);
        }

        /// <summary>
        /// Adds one standard filter per value under the parameter's name. A string is
        /// IEnumerable&lt;char&gt;, not IEnumerable&lt;string&gt;, so a single string value takes
        /// the wrap-in-array branch, while a string[] is iterated. The cast throws if the boxed
        /// value is not a T.
        /// </summary>
        private void AddStandardFilters<T>(QueryStoredInDataSource.Parameter p, List<AnalyticsReportDescription.AnalyticsReportMetadata.StandardFilterMetadata> stdFilters, Func<T, string> stringify)
        {
            var val = p.Variable.BoxedValue;
            var vals = val as IEnumerable<T>;
            if (vals == null)
            {
                vals = new[] { (T)val };
            }
            foreach (var v in vals)
            {
                stdFilters.Add(new AnalyticsReportDescription.AnalyticsReportMetadata.StandardFilterMetadata()
                {
                    Name = p.Name,
                    Value = stringify(v)
                });
            }
        }

        /// <summary>
        /// Adds one report filter per value, each using the same column and operator. The caller
        /// then ORs these filters together in the boolean expression.
        /// </summary>
        private void AddReportFilters<T>(QueryStoredInDataSource.Parameter p, List<AnalyticsReportDescription.AnalyticsReportMetadata.FilterDetailMetadata> repFilters, Func<T, string> stringify)
        {
            var val = p.Variable.BoxedValue;
            var vals = val as IEnumerable<T>;
            if (vals == null)
            {
                vals = new[] { (T)val };
            }
            foreach (var v in vals)
            {
                repFilters.Add(new AnalyticsReportDescription.AnalyticsReportMetadata.FilterDetailMetadata()
                {
                    Column = p.Name,
                    Value = stringify(v),
                    Operator = GetOperator(p)
                });
            }
        }

        /// <summary>
        /// Builds columns from the report's detail columns, in order, with labels and types taken
        /// from the extended metadata, then sends every row of the T!T fact map entry. Numeric,
        /// date and boolean cells use the raw value; string cells use the cell's display label.
        /// </summary>
        private static void ReadTabularResults(RowsetReaderHandler Handler, AnalyticsReportResults results)
        {
            Handler.OnBegin();
            var cols = new List<RowsetColumn>();
            if (Handler.ReadHeaders) { Handler.OnBeforeHeaders(); }
            for (var c = 0; c < results.Metadata.DetailColumns.Length; c++)
            {
                var detName = results.Metadata.DetailColumns[c];
                var detInfo = results.ExtendedMetadata.DetailColumnInfo[detName];
                var col = new RowsetColumn(c, detName, detInfo.Label, GetType(detInfo.DataType), 0);
                cols.Add(col);
                if (Handler.ReadHeaders)
                {
                    Handler.OnHeader(col);
                }
            }
            if (Handler.ReadHeaders) { Handler.OnAfterHeaders(); }
            if (Handler.ReadData)
            {
                Handler.OnBeforeData();
                var mapVal = results.FactMap["T!T"];
                for (var r = 0; r < mapVal.Rows.Length; r++)
                {
                    // Cells are matched to columns by position, so the cell order must follow
                    // DetailColumns.
                    for (var c = 0; c < mapVal.Rows[r].DataCells.Length; c++)
                    {
                        switch (cols[c].DataType)
                        {
                            case DataTypes.Numeric:
                                Handler.OnData(c, r, GetNumber(mapVal.Rows[r].DataCells[c].Value));
                                break;
                            case DataTypes.DateTime:
                                Handler.OnData(c, r, ReaderHelper.GetDateTime(mapVal.Rows[r].DataCells[c].Value));
                                break;
                            case DataTypes.Boolean:
                                Handler.OnData(c, r, ReaderHelper.GetBoolean(mapVal.Rows[r].DataCells[c].Value));
                                break;
                            case DataTypes.String:
                            default:
                                Handler.OnData(c, r, ReaderHelper.GetString(mapVal.Rows[r].DataCells[c].Label));
                                break;
                        }
                    }
                }
                Handler.OnAfterData();
            }
            Handler.OnEnd();
        }

        /// <summary>
        /// Reads a plain number first; if that gives null and the value is a JSON object, as
        /// currency cells are, the number is read from its amount property. Anything else gives
        /// null.
        /// </summary>
        private static double? GetNumber(object o)
        {
            var val = ReaderHelper.GetNumber(o);
            if (val != null) { return val; }
            var obj = o as JObject;
            if (obj != null) { return ReaderHelper.GetNumber(obj.GetValue("amount")); }
            return null;
        }

        public string GetSecurityTokenResource(RelationalConnection Conn)
        {
            return null;
        }

        public bool ExecuteRelationalUpdates(
            ITableQuery query,
            List<TableDataEntryUpdateInstruction> batchUpdates,
            List<TableDataEntryDeleteInstruction> batchDeletes,
            List<TableDataEntryInsertInstruction> batchInserts,
            List<string> keyColumns,
            string tableName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// No operations are pushed down to the server; the caller does all filtering and
        /// aggregation itself.
        /// </summary>
        public PushDownOperations.Types GetQuerySupportsPushdownOperations(ITableQuery query)
        {
            return PushDownOperations.Types.None;
        }

        #endregion

        public void Cancel()
        {
        }
    }
}
