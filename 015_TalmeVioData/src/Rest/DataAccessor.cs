using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Rest
{
    /// <summary>
    /// Snowflake through its SQL API (REST): each statement is posted to the account's /api/v2/statements with the
    /// connection's token, in Snowflake's dialect (<see cref="Sql.Snowflake.SqlGenerator"/>); a statement still running
    /// is polled, and the rows of every partition of its result are read.
    /// </summary>
    public class DataAccessor : HttpSqlDataAccessorBase
    {
        private const string StatementsPath = "/api/v2/statements";

        /// <summary>How long a statement may run on the server before the API gives up (Snowflake's own default).</summary>
        private const int DefaultTimeoutSeconds = 600;

        private readonly IHttpClient _httpClient;

        public DataAccessor(CultureInfo currentCulture, IHttpClient client = null)
            : base(currentCulture)
        {
            _httpClient = client ?? Net.GetIHttpClient(true, false);
        }

        public override SqlGenerator GetSqlGenerator(RelationalConnection Conn)
        {
            return new Sql.Snowflake.SqlGenerator(_currentCulture);
        }

        /// <summary>
        /// The account's address: the connection's server (e.g. myaccount.snowflakecomputing.com), over https unless it
        /// names its scheme.
        /// </summary>
        private static string GetBaseUrl(RelationalConnection conn)
        {
            var server = conn.Server?.TrimEnd('/') ?? "";
            return server.Contains("://") ? server : "https://" + server;
        }

        /// <summary>
        /// The bearer token: the one the connection's sign-in put on it, else the prompted password (a Snowflake
        /// programmatic access token).
        /// </summary>
        private static string GetToken(RelationalConnection conn)
        {
            return conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var token) && !string.IsNullOrEmpty(token) ? token : conn.PromptedPassword;
        }

        private HttpRequestMessage CreateRequest(RelationalConnection conn, HttpMethod method, string pathAndQuery)
        {
            var request = new HttpRequestMessage(method, GetBaseUrl(conn) + pathAndQuery);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetToken(conn));
            request.Headers.UserAgent.ParseAdd("TalmeVio/1.0");
            request.Headers.Accept.ParseAdd("application/json");
            return request;
        }

        protected override void ExecuteStatement(RelationalConnection conn, string sql, IList<object> bindings, RowsetReaderHandler handler, CancellationToken cancellationToken)
        {
            var body = new Dictionary<string, object>
            {
                ["statement"] = sql,
                ["timeout"] = conn.CommandTimeout ?? DefaultTimeoutSeconds,
            };
            if (!string.IsNullOrEmpty(conn.Database))
            {
                body["database"] = conn.Database;
            }
            if (bindings.Count > 0)
            {
                // Bindings are numbered from 1, in the order of the "?" marks.
                body["bindings"] = bindings.Select((value, i) => new { i, value }).ToDictionary(b => (b.i + 1).ToString(CultureInfo.InvariantCulture), b => GetBinding(b.value));
            }

            StatementResult result;
            using (var request = CreateRequest(conn, HttpMethod.Post, StatementsPath + "?requestId=" + Guid.NewGuid().ToString("D")))
            {
                request.Content = JsonContent(body);
                result = Net.SendAndReturnFromJson<StatementResult>(_httpClient, request, new Net.SendRequestOptions { CancellationToken = cancellationToken }, _logger);
            }

            // 202: the statement is still running; its status is asked for until the result is there.
            while (result.ResultSetMetaData == null && result.StatementHandle != null)
            {
                cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                cancellationToken.ThrowIfCancellationRequested();
                result = GetPartition(conn, result.StatementHandle, null, cancellationToken);
            }

            var rowTypes = result.ResultSetMetaData?.RowType ?? new RowType[0];
            var columns = rowTypes.Select((t, i) => new RowsetColumn(i, t.Name, t.Name, GetDataType(t), t.Length ?? 0)).ToList();
            ReadRowset(handler, columns, GetRows(conn, result, rowTypes, handler.ReadData, cancellationToken));
        }

        private StatementResult GetPartition(RelationalConnection conn, string handle, int? partition, CancellationToken cancellationToken)
        {
            var path = StatementsPath + "/" + Uri.EscapeDataString(handle) + (partition.HasValue ? "?partition=" + partition.Value.ToString(CultureInfo.InvariantCulture) : "");
            using (var request = CreateRequest(conn, HttpMethod.Get, path))
            {
                return Net.SendAndReturnFromJson<StatementResult>(_httpClient, request, new Net.SendRequestOptions { CancellationToken = cancellationToken }, _logger);
            }
        }

        /// <summary>
        /// The rows of the first partition, then those of the others, each fetched when it is reached.
        /// </summary>
        private IEnumerable<object[]> GetRows(RelationalConnection conn, StatementResult result, RowType[] rowTypes, bool readData, CancellationToken cancellationToken)
        {
            if (!readData)
            {
                yield break;
            }

            var partitions = result.ResultSetMetaData.PartitionInfo?.Length ?? 1;
            for (var p = 0; p < partitions; p++)
            {
                var data = p == 0 ? result.Data : GetPartition(conn, result.StatementHandle, p, cancellationToken).Data;
                foreach (var row in data ?? new string[0][])
                {
                    yield return row.Select((value, c) => ConvertValue(rowTypes[c], value)).ToArray();
                }
            }
        }

        private static DataTypes GetDataType(RowType type)
        {
            switch (type.Type?.ToLowerInvariant())
            {
                case "fixed":
                case "real":
                    return DataTypes.Numeric;
                case "date":
                case "timestamp_ltz":
                case "timestamp_ntz":
                case "timestamp_tz":
                    return DataTypes.DateTime;
                case "boolean":
                    return DataTypes.Boolean;
                default:
                    return DataTypes.String;
            }
        }

        /// <summary>
        /// The SQL API gives every value as text: numbers as decimals, dates as days since 1970-01-01, timestamps as
        /// seconds since then (a time zone's offset in minutes after a space), booleans as true or false.
        /// </summary>
        private static object ConvertValue(RowType type, string value)
        {
            if (value == null)
            {
                return null;
            }

            switch (GetDataType(type))
            {
                case DataTypes.Numeric:
                    return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
                case DataTypes.Boolean:
                    return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";
                case DataTypes.DateTime:
                    var epoch = new DateTime(1970, 1, 1);
                    if (type.Type.Equals("date", StringComparison.OrdinalIgnoreCase))
                    {
                        return epoch.AddDays(double.Parse(value, CultureInfo.InvariantCulture));
                    }
                    return epoch.AddSeconds(double.Parse(value.Split(' ')[0], CultureInfo.InvariantCulture));
                default:
                    return value;
            }
        }

        /// <summary>A bound value as the SQL API takes it: its Snowflake type and its text.</summary>
        private static object GetBinding(object value)
        {
            switch (value)
            {
                case null: return new { type = "TEXT", value = (string)null };
                case bool b: return new { type = "BOOLEAN", value = b ? "true" : "false" };
                case DateTime dt: return new { type = "TIMESTAMP_NTZ", value = ((long)(dt - new DateTime(1970, 1, 1)).TotalMilliseconds * 1000000).ToString(CultureInfo.InvariantCulture) };
                case string s: return new { type = "TEXT", value = s };
                case IConvertible c when c.GetTypeCode() >= TypeCode.SByte && c.GetTypeCode() <= TypeCode.UInt64:
                    return new { type = "FIXED", value = c.ToString(CultureInfo.InvariantCulture) };
                case IConvertible c:
                    return new { type = "REAL", value = c.ToString(CultureInfo.InvariantCulture) };
                default: return new { type = "TEXT", value = value.ToString() };
            }
        }

        /// <summary>
        /// The databases the token's role can see ("show databases"), as catalogs.
        /// </summary>
        public override List<Dictionary<string, string>> GetDatabases(RelationalConnection conn)
        {
            var reader = new Access.RowsetReader { Rowset = new Rowset() };
            ExecuteQueryReader(conn, "show databases", reader);
            var name = reader.Rowset.Columns.FindIndex(c => string.Equals(c.FieldName, "name", StringComparison.OrdinalIgnoreCase));
            return reader.Rowset.Data.Select(row => new Dictionary<string, string> { { "CATALOG_NAME", row[name]?.ToString() } }).ToList();
        }

        /// <summary>What the SQL API answers for a statement (its first partition) or for one more partition.</summary>
        private class StatementResult
        {
            [JsonProperty("statementHandle")] public string StatementHandle { get; set; }
            [JsonProperty("resultSetMetaData")] public ResultSetMetaData ResultSetMetaData { get; set; }
            [JsonProperty("data")] public string[][] Data { get; set; }
        }

        private class ResultSetMetaData
        {
            [JsonProperty("rowType")] public RowType[] RowType { get; set; }
            [JsonProperty("partitionInfo")] public JObject[] PartitionInfo { get; set; }
        }

        private class RowType
        {
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("type")] public string Type { get; set; }
            [JsonProperty("length")] public int? Length { get; set; }
        }
    }
}
