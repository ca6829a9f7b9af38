/*
 * Lists BigQuery projects, datasets and tables and runs SQL queries over its REST API, handing the
 * results to a rowset handler. Each public call builds a new signed client with GetHttpClient. Get
 * sends one GET and parses the JSON into one of the nested response classes, and GetAll follows
 * page tokens across list calls. GetDatabases builds on GetProjects, and GetTables lists the
 * tables of every dataset GetDatasets returns. ExecuteStatement posts the query, polls until the
 * job is complete, then reads the result pages lazily, typing columns with GetDataType and values
 * with ConvertValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Google.Apis.Http;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Rest;

namespace TalmeVio.Data.Google.BigQuery
{
    /// <summary>
    /// Google BigQuery through its REST API (bigquery/v2), with the Google credentials the host registered (as the
    /// other Google accessors use them, see <see cref="Common"/>): the connection's database is the project; its
    /// projects, datasets and tables are listed, and queries run as standard SQL in BigQuery's dialect
    /// (<see cref="Sql.Google.BigQuery.SqlGenerator"/>) with the query's parameters bound by position.
    /// </summary>
    public class DataAccessor : HttpSqlDataAccessorBase, IBigQueryAccessor
    {
        /// <summary>
        /// Paths appended to this base are relative and must not begin with a slash.
        /// </summary>
        private const string ApiUrl = "https://bigquery.googleapis.com/bigquery/v2/";

        public DataAccessor(CultureInfo currentCulture)
            : base(currentCulture)
        {
        }

        public override SqlGenerator GetSqlGenerator(RelationalConnection Conn)
        {
            return new Sql.Google.BigQuery.SqlGenerator(_currentCulture);
        }

        /// <summary>
        /// An HTTP client that signs its requests with the registered credentials (and refreshes them when Google asks).
        /// </summary>
        private static IHttpClient GetHttpClient()
        {
            // Adding the initializer's HttpClientInitializer to the args is what puts the
            // registered credentials on every request this client sends.
            var initializer = Common.GetInitializer();
            var args = new CreateHttpClientArgs { ApplicationName = initializer.ApplicationName, GZipEnabled = true };
            args.Initializers.Add(initializer.HttpClientInitializer);
            // The Google client is wrapped to give the IHttpClient that Get and
            // Net.SendAndReturnFromJson take.
            return new HttpClientWrapper(new global::Google.Apis.Http.HttpClientFactory().CreateHttpClient(args));
        }

        private T Get<T>(IHttpClient client, string path, CancellationToken cancellationToken = default)
        {
            // The request is disposed once the response has been read and parsed.
            using (var request = new HttpRequestMessage(HttpMethod.Get, ApiUrl + path))
            {
                return Net.SendAndReturnFromJson<T>(client, request, new Net.SendRequestOptions { CancellationToken = cancellationToken }, _logger);
            }
        }

        /// <summary>
        /// Every page of a list, following its page tokens.
        /// </summary>
        private IEnumerable<T> GetAll<T>(IHttpClient client, string path, Func<ListResponse, IEnumerable<T>> items)
        {
            // The method is an iterator, so no request is sent until enumeration starts, and each
            // later page is fetched only after the previous page's items have been consumed.
            string pageToken = null;
            do
            {
                // The list paths carry no query string of their own, so the token starts one with
                // "?".
                var page = Get<ListResponse>(client, path + (pageToken == null ? "" : "?pageToken=" + Uri.EscapeDataString(pageToken)));
                // A page without the array the selector reads yields nothing, but paging still
                // continues.
                foreach (var item in items(page) ?? Enumerable.Empty<T>())
                {
                    yield return item;
                }
                // Paging ends when a page has no nextPageToken. For example, a first page with a
                // token and a second page without one make two requests.
                pageToken = page.NextPageToken;
            }
            while (pageToken != null);
        }

        /// <summary>
        /// Percent-encoding keeps each id inside one path segment, even if it contains a "/".
        /// </summary>
        private static string Escape(string id) => Uri.EscapeDataString(id);

        public List<Dictionary<string, string>> GetProjects(RelationalConnection conn)
        {
            // A project without a friendly name uses its id as its name.
            return GetAll(GetHttpClient(), "projects", p => p.Projects).Select(p => new Dictionary<string, string>
            {
                { BigQueryProperties.Project.Id, p.Id },
                { BigQueryProperties.Project.Name, p.FriendlyName ?? p.Id },
            }).ToList();
        }

        /// <summary>
        /// The projects, as catalogs: the project id and its name as caption.
        /// </summary>
        public override List<Dictionary<string, string>> GetDatabases(RelationalConnection conn)
        {
            return GetProjects(conn).Select(p => new Dictionary<string, string>
            {
                { BigQueryProperties.Catalog.ProjectID, p[BigQueryProperties.Project.Id] },
                { "CATALOG_NAME", p[BigQueryProperties.Project.Name] },
            }).ToList();
        }

        /// <summary>
        /// The datasets of the connection's project.
        /// </summary>
        public List<Dictionary<string, string>> GetDatasets(RelationalConnection conn)
        {
            // Each row keeps the dataset's short id and project from datasetReference, which
            // GetTables needs to build the tables path.
            return GetAll(GetHttpClient(), "projects/" + Escape(conn.Database) + "/datasets", p => p.Datasets).Select(d => new Dictionary<string, string>
            {
                { BigQueryProperties.Dataset.Id, d.Id },
                { BigQueryProperties.Dataset.Name, d.DatasetReference.DatasetId },
                { BigQueryProperties.Dataset.ProjectId, d.DatasetReference.ProjectId },
            }).ToList();
        }

        /// <summary>
        /// The tables and views of every dataset of the query's project.
        /// </summary>
        public override List<Dictionary<string, string>> GetTables(ITableQuery Query)
        {
            var conn = Query.RelationalConnection;
            var client = GetHttpClient();
            // One client is shared by every dataset's table listing. N datasets cost at least N
            // list requests, all made before ToList returns.
            return GetDatasets(conn).SelectMany(d => GetAll(client, "projects/" + Escape(d[BigQueryProperties.Dataset.ProjectId]) + "/datasets/" + Escape(d[BigQueryProperties.Dataset.Name]) + "/tables", p => p.Tables))
                .Select(t =>
                {
                    var r = t.TableReference;
                    // For project p, dataset d and table t, the full name is `p.d.t`. The short
                    // query name `d.t` relies on the query job's project, which ExecuteStatement
                    // takes from conn.Database.
                    return new Dictionary<string, string>
                    {
                        { "XL3_TABLE_NAME", "`" + r.ProjectId + "." + r.DatasetId + "." + r.TableId + "`" },
                        { "XL3_TABLE_CAPTION", r.TableId },
                        { BigQueryProperties.Table.Name, r.TableId },
                        { BigQueryProperties.Table.Id, t.Id },
                        { BigQueryProperties.Table.Type, t.Type },
                        { BigQueryProperties.Table.ProjectId, r.ProjectId },
                        { BigQueryProperties.Table.DatasetId, r.DatasetId },
                        { BigQueryProperties.Table.QueryName, "`" + r.DatasetId + "." + r.TableId + "`" },
                        { BigQueryProperties.Table.QueryNameWithProject, "`" + r.ProjectId + "." + r.DatasetId + "." + r.TableId + "`" },
                    };
                }).ToList();
        }

        /// <summary>
        /// Runs the query as a job of the connection's project and reads its rows, page by page; a job not yet done
        /// when the request's wait ends is asked for again.
        /// </summary>
        protected override void ExecuteStatement(RelationalConnection conn, string sql, IList<object> bindings, RowsetReaderHandler handler, CancellationToken cancellationToken)
        {
            var client = GetHttpClient();
            var project = Escape(conn.Database);
            QueryResponse response;
            using (var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl + "projects/" + project + "/queries"))
            {
                // Standard SQL with positional mode means each ? in the SQL takes the next binding
                // in order. The command timeout is in seconds, so no timeout gives 100 × 1000 =
                // 100000 ms of waiting in this request.
                request.Content = JsonContent(new
                {
                    query = sql,
                    useLegacySql = false,
                    parameterMode = "POSITIONAL",
                    queryParameters = bindings.Select(GetParameter).ToArray(),
                    timeoutMs = (conn.CommandTimeout ?? 100) * 1000,
                });
                response = Net.SendAndReturnFromJson<QueryResponse>(client, request, new Net.SendRequestOptions { CancellationToken = cancellationToken }, _logger);
            }

            // The local function reads response when it is called, so after polling it uses the
            // latest response's job reference. The job's location goes on every results request,
            // and a page token is appended with "&" because "?location=" already opened the query
            // string.
            string ResultsPath(string pageToken) => "projects/" + project + "/queries/" + Escape(response.JobReference.JobId)
                + "?location=" + Escape(response.JobReference.Location ?? "") + (pageToken == null ? "" : "&pageToken=" + Escape(pageToken));

            // There is no delay or retry limit. Each results request waits on the server, and
            // cancellation is checked before each one.
            while (!response.JobComplete)
            {
                cancellationToken.ThrowIfCancellationRequested();
                response = Get<QueryResponse>(client, ResultsPath(null), cancellationToken);
            }

            // A response without a schema gives zero columns.
            var fields = response.Schema?.Fields ?? new Field[0];
            var columns = fields.Select((f, i) => new RowsetColumn(i, f.Name, f.Name, GetDataType(f.Type))).ToList();

            IEnumerable<object[]> Rows()
            {
                // The first page is the completed response itself, which may already hold rows.
                // Later pages come from its pageToken and are fetched only as Rows is enumerated.
                for (var page = response; page != null; page = page.PageToken == null ? null : Get<QueryResponse>(client, ResultsPath(page.PageToken), cancellationToken))
                {
                    foreach (var row in page.Rows ?? new Row[0])
                    {
                        // Cell c takes the type of field c.
                        yield return row.F.Select((cell, c) => ConvertValue(fields[c].Type, cell.V)).ToArray();
                    }
                }
            }

            // When the handler does not read data, only the columns are passed on and no further
            // pages are requested, though the job has already run.
            ReadRowset(handler, columns, handler.ReadData ? Rows() : Enumerable.Empty<object[]>());
        }

        /// <summary>
        /// Any type not listed here, such as STRING, BYTES or TIME, is treated as text.
        /// </summary>
        private static DataTypes GetDataType(string type)
        {
            switch (type)
            {
                case "INTEGER":
                case "INT64":
                case "FLOAT":
                case "FLOAT64":
                case "NUMERIC":
                case "BIGNUMERIC":
                    return DataTypes.Numeric;
                case "DATE":
                case "DATETIME":
                case "TIMESTAMP":
                    return DataTypes.DateTime;
                case "BOOLEAN":
                case "BOOL":
                    return DataTypes.Boolean;
                default:
                    return DataTypes.String;
            }
        }

        /// <summary>
        /// The API gives values as text: timestamps as seconds since 1970-01-01 UTC, dates and datetimes in ISO form.
        /// </summary>
        private static object ConvertValue(string type, object value)
        {
            // A null cell stays null whatever the field type.
            if (!(value is string text))
            {
                // A repeated or nested field comes as JSON of its own.
                return value == null ? null : JsonConvert.SerializeObject(value);
            }

            switch (GetDataType(type))
            {
                case DataTypes.Numeric:
                    // The invariant culture keeps "." as the decimal separator regardless of the
                    // accessor's culture, and NumberStyles.Float accepts exponents such as
                    // "1.5E3", which gives 1500.
                    return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                case DataTypes.Boolean:
                    // Any text other than "true", in any case, gives false.
                    return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
                case DataTypes.DateTime:
                    // For example, the TIMESTAMP text "86400.5" gives one day and half a second
                    // after the Unix epoch, in UTC. DATE and DATETIME text is parsed with an
                    // unspecified kind.
                    return type == "TIMESTAMP"
                        ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture))
                        : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None);
                default:
                    return text;
            }
        }

        /// <summary>A positional query parameter: its BigQuery type and its value as text.</summary>
        private static object GetParameter(object value)
        {
            string type;
            string text;
            // The order of cases matters: bool, DateTime and string are all IConvertible and would
            // otherwise fall into the numeric cases below.
            switch (value)
            {
                case bool b: type = "BOOL"; text = b ? "true" : "false"; break;
                // Six fractional digits and no zone are written, so 13:05:09.123 becomes
                // "T13:05:09.123000", and a UTC DateTime is sent as its wall-clock value.
                case DateTime dt: type = "DATETIME"; text = dt.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", CultureInfo.InvariantCulture); break;
                case string s: type = "STRING"; text = s; break;
                // The type codes from SByte to UInt64 are the eight integer types.
                case IConvertible c when c.GetTypeCode() >= TypeCode.SByte && c.GetTypeCode() <= TypeCode.UInt64: type = "INT64"; text = c.ToString(CultureInfo.InvariantCulture); break;
                // Float, double and decimal, for example, become FLOAT64.
                case IConvertible c when c.GetTypeCode() != TypeCode.Object: type = "FLOAT64"; text = c.ToString(CultureInfo.InvariantCulture); break;
                // Null matches no type pattern and lands here as a STRING parameter with a null
                // value.
                default: type = "STRING"; text = value?.ToString(); break;
            }
            // This anonymous shape is serialized as the query parameter JSON the API reads:
            // parameterType.type and parameterValue.value.
            return new { parameterType = new { type }, parameterValue = new { value = text } };
        }

        /// <summary>
        /// One class serves all three list calls. Only the array for the requested list is filled;
        /// the others stay null.
        /// </summary>
        private class ListResponse
        {
            [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
            [JsonProperty("projects")] public Project[] Projects { get; set; }
            [JsonProperty("datasets")] public Dataset[] Datasets { get; set; }
            [JsonProperty("tables")] public Table[] Tables { get; set; }
        }

        private class Project
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("friendlyName")] public string FriendlyName { get; set; }
        }

        private class Dataset
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("datasetReference")] public Reference DatasetReference { get; set; }
        }

        private class Table
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("type")] public string Type { get; set; }
            [JsonProperty("tableReference")] public Reference TableReference { get; set; }
        }

        private class Reference
        {
            [JsonProperty("projectId")] public string ProjectId { get; set; }
            [JsonProperty("datasetId")] public string DatasetId { get; set; }
            [JsonProperty("tableId")] public string TableId { get; set; }
        }

        /// <summary>
        /// One class serves both the initial POST and the later results GETs, and its pageToken
        /// names the next page of rows.
        /// </summary>
        private class QueryResponse
        {
            [JsonProperty("jobComplete")] public bool JobComplete { get; set; }
            [JsonProperty("jobReference")] public JobReference JobReference { get; set; }
            [JsonProperty("schema")] public Schema Schema { get; set; }
            [JsonProperty("rows")] public Row[] Rows { get; set; }
            [JsonProperty("pageToken")] public string PageToken { get; set; }
        }

        private class JobReference
        {
            [JsonProperty("jobId")] public string JobId { get; set; }
            [JsonProperty("location")] public string Location { get; set; }
        }

        private class Schema
        {
            [JsonProperty("fields")] public Field[] Fields { get; set; }
        }

        private class Field
        {
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("type")] public string Type { get; set; }
        }

        private class Row
        {
            [JsonProperty("f")] public Cell[] F { get; set; }
        }

        private class Cell
        {
            /// <summary>
            /// Json.NET leaves a scalar as a string, and a nested or repeated value as a JSON
            /// token, which ConvertValue reserializes.
            /// </summary>
            [JsonProperty("v")] public object V { get; set; }
        }
    }
}
