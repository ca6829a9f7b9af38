/*
 * Presents an Application Insights REST app as a relational data source for the DataAccessorBase
 * framework. Every request builds its URL from the connection's UserID, sends the Password as the
 * X-Api-Key header, and blocks until the JSON body arrives; error payloads are turned into
 * exceptions. Metadata comes from the metrics/metadata call: names containing '/' are split into a
 * table part and a column part, and a synthetic date table is placed first. The query/schema
 * response is cached per connection session key in _schemas. GetColumnMembers uses that cache to
 * build a summarize query, which runs through ExecuteQueryReader and TabularReportExecutor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.ApplicationInsights
{
	/// <summary>
	/// Offers only relational queries. No connection objects or sessions are held, so each request
	/// is a standalone HTTP call through the shared client.
	/// </summary>
	public class DataAccessor : TalmeVio.Data.AnalysisServices.DataAccessorBase
	{
		/// <summary>
		/// One client serves every request made by this accessor and is released in Dispose.
		/// </summary>
		private HttpClient _httpClient;
		/// <summary>
		/// Holds query/schema responses keyed by connection session key. No member here removes
		/// entries, so each key is fetched once for the accessor's lifetime.
		/// </summary>
		private ConcurrentDictionary<string, TablesResponse> _schemas;
		/// <summary>
		/// Version segment inserted into every request URL.
		/// </summary>
		private const string AppInsightsVersion = "v1";
		
		public DataAccessor(System.Globalization.CultureInfo currentCulture)
			: base(currentCulture)
		{
			_httpClient = TalmeVio.Net.GetHttpClient(true, false);
			_schemas = new ConcurrentDictionary<string, TablesResponse>();
		}

		protected override void Dispose(bool disposeManagedResources)
		{
			if (disposeManagedResources)
			{
				// The client is released only on managed disposal, before the base class cleans
				// up.
				_httpClient.Dispose();
			}

			base.Dispose(disposeManagedResources);
		}
		public event EventHandler<TalmeVio.EventArgs<Tuple<object, RowsetReaderHandler>>> ExecuteQueryReaderRequired;
		/// <summary>
		/// Lets code inside the assembly raise ExecuteQueryReaderRequired, passing subscribers an
		/// object paired with the RowsetReaderHandler.
		/// </summary>
		internal void OnExecuteQueryReaderRequired(Object sender, TalmeVio.EventArgs<Tuple<object, RowsetReaderHandler>> e)
		{
			ExecuteQueryReaderRequired(sender, e);
		}
		

		private static string GetUrl(Connection conn, string operation)
		{
			return "https://api.applicationinsights.io/" + AppInsightsVersion + "/apps/" + conn.UserID + "/" + operation;
		}

		/// <summary>
		/// The HTTP status is not inspected; an error is detected only by a non-empty Error.Code in
		/// the deserialized body, which is then thrown as a chained exception.
		/// </summary>
		internal T Request<T>(Connection conn, string path, object content = null) where T: AppInsightsResponse
		{
			T response = JsonConvert.DeserializeObject<T>(Response(conn, path, content));
			if (!String.IsNullOrEmpty(response.Error?.Code))
				throw CreateException(response.Error);

			return response;
		}
		/// <summary>
		/// Handles batch responses. An array body is returned in response order unless any element
		/// carries an error code, in which case the first such element aborts the whole batch. A
		/// body not starting with '[' is treated as a single error object and thrown.
		/// </summary>
		internal T[] RequestArray<T>(Connection conn, string path, object content = null) where T : AppInsightsResponse
		{
			string resp = Response(conn, path, content);

			T[] array;
			T obj;
			if (resp[0] != '[')
			{
				// Single error returned, parse explicitly rather than as an array

				array = null;
				obj = JsonConvert.DeserializeObject<T>(resp);
			}
			else
			{
				array = JsonConvert.DeserializeObject<T[]>(resp);
				obj = array.FirstOrDefault(o => !String.IsNullOrEmpty(o.Error?.Code));
			}

			if (obj != null)
				throw CreateException(obj.Error);
            return array;
		}

		/// <summary>
		/// Builds the exception chain recursively. An error with code X whose InnerError has code Y
		/// becomes Exception("X - message") whose InnerException is Exception("Y - message").
		/// </summary>
		private static Exception CreateException(AppInsightsResponse.ErrorResponse error)
		{
			if (error.InnerError != null)
				return new Exception(error.Code + " - " + error.Message, CreateException(error.InnerError));

			return new Exception(error.Code + " - " + error.Message);
		}

		/// <summary>
		/// Non-null content selects POST; null selects GET.
		/// </summary>
		private string Response(Connection conn, string path, object content)
		{
			if (content != null)
				return PostResponse(conn, path, content);

			return GetResponse(conn, path);
		}
		private string GetResponse(Connection conn, string path)
		{
			var httpRequest = CreateRequest(conn, path);
			httpRequest.Method = HttpMethod.Get;

			// Waits on the task result, so the calling thread blocks. The body is read whatever
			// the status code, leaving error handling to the callers' JSON checks.
			using (HttpResponseMessage response = _httpClient.SendAsync(httpRequest).Result)
			{
				return response.Content.ReadAsStringAsync().Result;
			}
		}
		private string PostResponse(Connection conn, string path, object content)
		{
			var httpRequest = CreateRequest(conn, path);
			httpRequest.Method = HttpMethod.Post;

			// Key/value pair sequences are sent form-encoded; any other object is serialized to
			// JSON.
			if (content is IEnumerable<KeyValuePair<string, string>> keyValueContent)
				httpRequest.Content = new FormUrlEncodedContent(keyValueContent);
			else
			{
				var json = JsonConvert.SerializeObject(content);

				httpRequest.Content = new StringContent(json);
				// StringContent defaults to a text/plain content type. The header is removed first
				// so the JSON type replaces it rather than adding a second value.
				httpRequest.Content.Headers.Remove("Content-Type");
				httpRequest.Content.Headers.Add("Content-Type", "application/json; charset=utf-8");
			}

			using (HttpResponseMessage response = _httpClient.SendAsync(httpRequest).Result)
			{
				return response.Content.ReadAsStringAsync().Result;
			}
		}

		private static HttpRequestMessage CreateRequest(Connection conn, string path)
		{
			var url = GetUrl(conn, path);

			var httpRequest = new HttpRequestMessage();
			httpRequest.RequestUri = new Uri(url);

			// Set up headers
			httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			// The connection's Password is carried as the API key.
			httpRequest.Headers.Add("X-Api-Key", conn.Password);

			return httpRequest;
		}
		
		public override QueryTypes GetUsableQueryTypes(Connection Conn)
		{
			return QueryTypes.Relational;
		}

		protected override object CreateConnectionObject(Connection Conn, TalmeVio.Data.AnalysisServices.DataAccessorBase.SessionHandling sessionHandling)
		{
			throw new NotImplementedException();
		}

		protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
		{
		}

		protected override void CloseConnection(Connection Conn, bool keepSessions)
		{
		}

		public override string GetServerVersionString(Connection Conn)
		{
			// Would be nice if this ApplicationInsights had a version endpoint
			return new Version(0, 1, 0, 0).ToString();
		}
		
		/// <summary>
		/// Catalog and cube rows are built locally without any HTTP call. Sets, member properties
		/// and actions yield the empty list; the other schemas throw.
		/// </summary>
		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			if (Schema == TalmeVio.Data.Access.Schemas.Catalogs)
				return CreateCatalogs(Conn);

			if (Schema == TalmeVio.Data.Access.Schemas.Cubes)
				return CreateCubes(Conn);

			if (Schema == Schemas.Hierarchies)
			{
				throw new NotImplementedException();
			}
			if (Schema == Schemas.Dimensions)
			{
				throw new NotImplementedException();
			}
			if (Schema == Schemas.Sets)
			{
				// The same static list instance is returned on every call, so callers must not add
				// rows to it.
				return _emptyMetadata;
			}
			if (Schema == Schemas.Levels)
			{
				throw new NotImplementedException();
			}
			if (Schema == Schemas.Measures)
			{
				throw new NotImplementedException();
			}
			if (Schema == Schemas.MemberProperties)
			{
				return _emptyMetadata;
			}
			if (Schema == Schemas.Actions)
			{
				// Not supported by app insights
				return _emptyMetadata;
			}

			throw new NotImplementedException();
		}

		/// <summary>
		/// Produces one catalog row named after the app id. UpdateConnectionFromInstance runs first
		/// so the connection's Database matches this catalog name.
		/// </summary>
		private List<Dictionary<string, string>> CreateCatalogs(Connection conn)
		{
			UpdateConnectionFromInstance(conn);

			var metadata = new List<Dictionary<string, string>>();

			var dict = CreateMetadataDictionary();
			dict.Add("CATALOG_NAME", conn.UserID);
			dict.Add("DESCRIPTION", "");
			
			metadata.Add(dict);

			return metadata;
		}

		private const string CubeName = "Model";
		/// <summary>
		/// Produces a single cube row named "Model". CATALOG_NAME reads conn.Database, which
		/// UpdateConnectionFromInstance has just set to UserID, so it agrees with CreateCatalogs.
		/// LAST_DATA_UPDATE is the current local time in invariant "G" format, not a time reported
		/// by the service.
		/// </summary>
		private List<Dictionary<string, string>> CreateCubes(Connection conn)
		{
			UpdateConnectionFromInstance(conn);

			var metadata = new List<Dictionary<string, string>>();

			// We declare a single "cube"/container for the outer table context
			var dict = CreateMetadataDictionary();
			dict.Add("CATALOG_NAME", conn.Database.Value);
			dict.Add("CUBE_NAME", CubeName);
			dict.Add("DESCRIPTION", null);
			dict.Add("IS_DRILLTHROUGH_ENABLED", AccessorBase.BoolToSchemaString(false));
			dict.Add("IS_WRITE_ENABLED", AccessorBase.BoolToSchemaString(false));
			dict.Add("LAST_DATA_UPDATE", DateTime.Now.ToString("G", System.Globalization.CultureInfo.InvariantCulture));

			metadata.Add(dict);
			return metadata;
		}

		public override void UpdateRenamedConnection(Connection Conn)
		{
			UpdateConnectionFromInstance(Conn);
			base.UpdateRenamedConnection(Conn);
		}

		/// <summary>
		/// Overwrites Database and Cube on every call, so any values set elsewhere are replaced
		/// with the app id and "Model".
		/// </summary>
		private static void UpdateConnectionFromInstance(Connection conn)
		{	
			conn.Database = new StringVariable(conn.UserID);
			conn.Cube = new StringVariable(CubeName);
			conn.Properties["XL3_DATABASE_CAPTION"] = "Application Insights";
		}

		protected override List<Dictionary<string, string>> RetrieveRelationships(Connection Conn)
		{
			return _emptyMetadata;
		}
		
		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions)
		{
			
			throw new NotImplementedException();
		}

		/// <summary>
		/// Returns the first, and only, row of the matching list.
		/// </summary>
		protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			if (Schema == TalmeVio.Data.Access.Schemas.Catalogs)
				return CreateCatalogs(Conn)[0];

			if (Schema == TalmeVio.Data.Access.Schemas.Cubes)
				return CreateCubes(Conn)[0];

			throw new NotImplementedException();
		}

		/// <summary>
		/// Each call re-requests metrics/metadata; no caching applies here.
		/// </summary>
		protected override List<Dictionary<string, string>> RetrieveTables(Connection Conn)
		{
			var metrics = Request<MetricsMetadata>(Conn, "metrics/metadata");

			// Supported metrics
			var metricNames = metrics.Metrics.Select(m => m.Key);
			// Supported groups
			var groupNames = metrics.Metrics.Values.SelectMany(m => m.SupportedGroupBy.Values, (m, grpBy) => new { m, grpBy }).SelectMany(a => a.grpBy, (a, grp) => grp).Distinct();
			// Metric keys and group-by names are filtered to those containing '/', reduced to
			// their mapped table part, and de-duplicated. For example, "requests/duration" gives
			// "requests" and "request/resultCode" gives "request", which maps to "requests", so a
			// single table results.
			var tables = metricNames.Concat(groupNames).Where(o => IsValidColumn(o)).Select(o => GetTableNamePart(o)).Distinct().ToList();

			var metadata = new List<Dictionary<string, string>>();
			int i = 0;

			// The date table always takes index 0, so metric tables are numbered from 1 in the
			// order of the distinct list.
			var dict = CreateMetadataDictionary();
			dict["XL3_TABLE_NAME"] = "XL3_AI_DATETABLE";
			dict["XL3_TABLE_CAPTION"] = "Dates";
			dict["XL3_TABLE_QUERY_NAME"] = "XL3_AI_DATETABLE";
			dict["XL3_TABLE_QUERY_NAME_UD"] = "XL3_AI_DATETABLE";
			dict["XL3_TABLE_INDEX"] = i.ToString();
			dict["XL3_TABLE_HIDDEN"] = AccessorBase.BoolToSchemaString(false);
			dict["XL3_KEY_COLUMN"] = null;
			dict["XL3_TABLE_CONTENTS"] = null;

			metadata.Add(dict);
			++i;

			foreach (var table in tables)
			{
				dict = CreateMetadataDictionary();
				dict["XL3_TABLE_NAME"] = table;
				// The caption is the table name run through SplitCamelCase with its first
				// character upper-cased.
				dict["XL3_TABLE_CAPTION"] = CapFirstChar(table.SplitCamelCase());
				dict["XL3_TABLE_QUERY_NAME"] = table;
				dict["XL3_TABLE_QUERY_NAME_UD"] = table;
				dict["XL3_TABLE_INDEX"] = i.ToString();
				dict["XL3_TABLE_HIDDEN"] = AccessorBase.BoolToSchemaString(false);
				dict["XL3_KEY_COLUMN"] = null;
				dict["XL3_TABLE_CONTENTS"] = null;

				metadata.Add(dict);
				++i;
			}

			return metadata;
		}

		protected override List<Dictionary<string, string>> RetrieveColumns(Connection Conn)
		{
			var metrics = Request<MetricsMetadata>(Conn, "metrics/metadata");

			var metricsDictionary = metrics.Metrics;

			// Supported groups
			var groupNames = metrics.Metrics.Values.SelectMany(m => m.SupportedGroupBy.Values, (m, grpBy) => new { m, grpBy }).SelectMany(a => a.grpBy, (a, grp) => grp).Distinct();

			var metadata = new List<Dictionary<string, string>>();
			// The five frozen date columns all share index 0 and belong to the date table. Metric
			// and group columns continue from index 1.
			int i = 0;

			// Frozen columns
			metadata.Add(CreateDateColumn("XL3_AI_FROM", "From", "String", i));
			metadata.Add(CreateDateColumn("XL3_AI_TO", "To", "String", i));
			metadata.Add(CreateDateColumn("XL3_AI_SEGSTART", "Segment Start", "DateTime", i));
			metadata.Add(CreateDateColumn("XL3_AI_SEGEND", "Segment End", "DateTime", i));
			metadata.Add(CreateDateColumn("XL3_AI_INTERVAL", "Interval", "String", i));
			++i;

			// Each metric with a '/' in its key becomes a Double column used as BODY; keys without
			// '/' are skipped.
			foreach (var metricEntry in metricsDictionary)
			{
				if (IsValidColumn(metricEntry.Key))
				{
					var dict = CreateMetadataDictionary();
					dict["XL3_COLUMN_NAME"] = metricEntry.Key;
					dict["XL3_COLUMN_CAPTION"] = metricEntry.Value.DisplayName;
					dict["XL3_COLUMN_DATATYPE"] = "Double";
					dict["XL3_TABLE_NAME"] = GetTableNamePart(metricEntry.Key);
					dict["XL3_COLUMN_QUERY_NAME"] = metricEntry.Key;
					dict["XL3_COLUMN_QUERY_NAME_UD"] = metricEntry.Key;
					dict["XL3_TABLE_AND_COLUMN_QUERY_NAME"] = metricEntry.Key;
					dict["XL3_FORMAT_STRING"] = null;
					dict["XL3_ORDER_BY_COLUMN"] = null;
					dict["XL3_COLUMN_INDEX"] = i.ToString();
					dict["XL3_COLUMN_HIDDEN"] = AccessorBase.BoolToSchemaString(false);
					dict["XL3_COLUMN_USAGE"] = ((int)(Schemas.Columns_COLUMN_USAGE.BODY)).ToString();
					dict["XL3_COLUMN_SUMMARY"] = null;
					dict["XL3_COLUMN_LONGDESC"] = null;
					dict["XL3_COLUMN_DISPLAYFOLDER"] = null;
					// Stores the default aggregation as an invariant integer string, read back in
					// InitTableColumn. An aggregation name outside the six known ones throws
					// ArgumentException and aborts the whole column retrieval.
					dict["XL3_AI_DEFAGG"] = ((int)AggregationTypeFromString(metricEntry.Value.DefaultAggregation)).ToString(System.Globalization.CultureInfo.InvariantCulture);
					// Supported aggregations are joined as a comma-separated list of enum
					// integers, in the order the API returned them.
					dict["XL3_AI_SUPAGG"] = String.Join(",", metricEntry.Value.SupportedAggregations.Select(sa => ((int)AggregationTypeFromString(sa)).ToString(System.Globalization.CultureInfo.InvariantCulture)));
					dict["XL3_AI_UNITS"] = metricEntry.Value.Units;

					metadata.Add(dict);
					++i;
				}
			}

			// Each distinct group-by name becomes a String KEY column. Its caption comes from the
			// part after '/', so "request/resultCode" is captioned from "resultCode".
			foreach (var group in groupNames)
			{
				if (IsValidColumn(group))
				{
					var dict = CreateMetadataDictionary();
					dict["XL3_COLUMN_NAME"] = group;
					dict["XL3_COLUMN_CAPTION"] = CapFirstChar(GetColumnNamePart(group).SplitCamelCase());
					dict["XL3_COLUMN_DATATYPE"] = "String";
					dict["XL3_TABLE_NAME"] = GetTableNamePart(group);
					dict["XL3_COLUMN_QUERY_NAME"] = group;
					dict["XL3_COLUMN_QUERY_NAME_UD"] = group;
					dict["XL3_TABLE_AND_COLUMN_QUERY_NAME"] = group;
					dict["XL3_FORMAT_STRING"] = null;
					dict["XL3_ORDER_BY_COLUMN"] = null;
					dict["XL3_COLUMN_INDEX"] = i.ToString();
					dict["XL3_COLUMN_HIDDEN"] = AccessorBase.BoolToSchemaString(false);
					dict["XL3_COLUMN_USAGE"] = ((int)(Schemas.Columns_COLUMN_USAGE.KEY)).ToString();
					dict["XL3_COLUMN_SUMMARY"] = null;
					dict["XL3_COLUMN_LONGDESC"] = null;
					dict["XL3_COLUMN_DISPLAYFOLDER"] = null;

					metadata.Add(dict);
					++i;
				}
			}

			return metadata;
		}

		/// <summary>
		/// Builds a String or DateTime KEY column in the synthetic date table. The name doubles as
		/// query name and table-and-column name.
		/// </summary>
		private Dictionary<string, string> CreateDateColumn(string name, string caption, string dataType, int idx)
		{
			var dict = CreateMetadataDictionary();
			dict["XL3_COLUMN_NAME"] = name;
			dict["XL3_COLUMN_CAPTION"] = caption;
			dict["XL3_COLUMN_DATATYPE"] = dataType;
			dict["XL3_TABLE_NAME"] = "XL3_AI_DATETABLE";
			dict["XL3_COLUMN_QUERY_NAME"] = name;
			dict["XL3_COLUMN_QUERY_NAME_UD"] = name;
			dict["XL3_TABLE_AND_COLUMN_QUERY_NAME"] = name;
			dict["XL3_FORMAT_STRING"] = null;
			dict["XL3_ORDER_BY_COLUMN"] = null;
			dict["XL3_COLUMN_INDEX"] = idx.ToString();
			dict["XL3_COLUMN_HIDDEN"] = AccessorBase.BoolToSchemaString(false);
			dict["XL3_COLUMN_USAGE"] = ((int)(Schemas.Columns_COLUMN_USAGE.KEY)).ToString();
			dict["XL3_COLUMN_SUMMARY"] = null;
			dict["XL3_COLUMN_LONGDESC"] = null;
			dict["XL3_COLUMN_DISPLAYFOLDER"] = null;

			return dict;
		}

		/// <summary>
		/// No hierarchies or levels exist for this source, so both outputs are empty lists.
		/// </summary>
		protected override void RetrieveTableHierarchiesAndLevels(Connection Conn, out List<Dictionary<string, string>> hiers, out List<Dictionary<string, string>> levels)
		{
			hiers = new List<Dictionary<string, string>>();
			levels = new List<Dictionary<string, string>>();
		}

		/// <summary>
		/// Only names containing '/' can be split into table and column, which is why metadata is
		/// filtered with this test.
		/// </summary>
		private static bool IsValidColumn(string str)
		{
			return str.Contains('/');
		}
		/// <summary>
		/// Requires a '/' in str; without one IndexOf returns -1 and Substring throws.
		/// "request/resultCode" gives "request", mapped to "requests"; a prefix not in
		/// TableNameMapping is returned unchanged.
		/// </summary>
		private static string GetTableNamePart(string str)
		{
			var tableNamePart = str.Substring(0, str.IndexOf('/'));

			if (!TableNameMapping.TryGetValue(tableNamePart, out var correctedTableNamePart))
				return tableNamePart;

			return correctedTableNamePart;
		}
		/// <summary>
		/// Splits at the first '/', so "a/b/c" gives "b/c".
		/// </summary>
		private static string GetColumnNamePart(string str)
		{
			return str.Substring(str.IndexOf('/') + 1);
		}

		/// <summary>
		/// Empty input is returned unchanged; otherwise only the first character is upper-cased.
		/// </summary>
		private static string CapFirstChar(string str)
		{
			if (!str.IsNullOrEmpty())
				return Char.ToUpper(str[0]) + str.Substring(1);

			return str;
		}

		/// <summary>
		/// Translates the API's aggregation names, matched case-sensitively; any other string
		/// throws ArgumentException.
		/// </summary>
		internal static TabularAggregateTypes AggregationTypeFromString(string str)
		{
			switch (str)
			{
				case "avg":
					return TabularAggregateTypes.Average;
				case "count":
					return TabularAggregateTypes.CountA;
				case "max":
					return TabularAggregateTypes.Maximum;
				case "min":
					return TabularAggregateTypes.Minimum;
				case "sum":
					return TabularAggregateTypes.Sum;
				case "unique":
					return TabularAggregateTypes.DistinctCount;
				default:
					throw new ArgumentException("Invalid aggregation type - " + str);
			}
		}
		/// <summary>
		/// Exact inverse of AggregationTypeFromString for the six supported values; any other value
		/// throws.
		/// </summary>
		internal static string AggregationTypeToString(TabularAggregateTypes agg)
		{
			switch (agg)
			{
				case TabularAggregateTypes.Average:
					return "avg";
				case TabularAggregateTypes.CountA:
					return "count";
				case TabularAggregateTypes.Maximum:
					return "max";
				case TabularAggregateTypes.Minimum:
					return "min";
				case TabularAggregateTypes.Sum:
					return "sum";
				case TabularAggregateTypes.DistinctCount:
					return "unique";
				default:
					throw new ArgumentException("Invalid aggregation type - " + agg.ToString());
			}
		}

		/// <summary>
		/// BODY columns are rebuilt as MetricColumn instances from the XL3_AI_DEFAGG and
		/// XL3_AI_SUPAGG strings written by RetrieveColumns. All other columns go to the base
		/// implementation.
		/// </summary>
		protected override TalmeVio.Data.TabularDefinition.Column InitTableColumn(Connection Conn, Dictionary<string, string> col)
		{
			if (col["XL3_COLUMN_USAGE"] == ((int)(Schemas.Columns_COLUMN_USAGE.BODY)).ToString())
			{
				// Metrics
				var agg = (TabularAggregateTypes)int.Parse(col["XL3_AI_DEFAGG"], System.Globalization.CultureInfo.InvariantCulture);
				var metric = new TalmeVio.Data.TabularDefinition.MetricColumn(col["XL3_TABLE_NAME"], col["XL3_COLUMN_NAME"], agg, col["XL3_COLUMN_CAPTION"]);
				metric.DefaultAggregation = agg;

				// Each comma-separated entry is parsed back to the enum, so "2,5" yields two
				// values cast from 2 and 5. An empty string would make int.Parse throw, so at
				// least one supported aggregation is required.
				metric.SupportedAggregations = col["XL3_AI_SUPAGG"].Split(',').Select(sa => (TabularAggregateTypes)int.Parse(sa, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

				return metric;
			}

			return base.InitTableColumn(Conn, col);
		}

		/// <summary>
		/// From and To return preset durations and Interval returns preset intervals; segment
		/// columns return nothing. Any other name is resolved against the cached query schema and
		/// queried for up to Count distinct values.
		/// </summary>
		public override List<Object> GetColumnMembers(Connection Conn, string TableName, string ColumnName, Dictionary<string, Object> Restrictions, int Start, int Count)
		{
			var schema = GetQuerySchema(Conn);

			string table = null;
			string column = null;
			switch (ColumnName)
			{
				case "XL3_AI_FROM":
				case "XL3_AI_TO":
					return DefaultDateMembers;

				case "XL3_AI_INTERVAL":
					return DefaultIntervalMembers;

				default:
					// "request/resultCode" gives table "request" and column "resultCode".
					table = ColumnName.Substring(0, ColumnName.IndexOf('/'));
					column = ColumnName.Substring(ColumnName.IndexOf('/') + 1);

					// A schema row matches when its first cell equals the table, the table plus
					// "s", or the mapped table part, and its second cell equals the column. This
					// lets "request" match a "requests" row.
					var row = schema.Tables[0].Rows.FirstOrDefault(r => ((string)r[0] == table || (string)r[0] == table + "s" || (string)r[0] == GetTableNamePart(ColumnName)) && (string)r[1] == column);
					if (row == null)
					{
						column = table = null;
						break;
					}
					table = (string)row[0];
					column = (string)row[1];
					break;
					
				// Segment start and end have no member list, so they fall through to the empty
				// result.
				case "XL3_AI_SEGSTART":
				case "XL3_AI_SEGEND":
					table = column = null;
					break;
			}

			if (table != null && column != null)
			{
				// With table "requests", column "resultCode" and Count 10, the text is "requests |
				// summarize by resultCode | top 10 by resultCode asc".
				var query = table + " | summarize by " + column + " | top " + Count.ToString() + " by " + column + " asc";

				// The query text travels in DaxOverride and runs through ExecuteQueryReader, which
				// hands the TabularReport to TabularReportExecutor. The first cell of each
				// returned row is a member.
				var report = new TabularReport() { Connection = Conn, DaxOverride = query };
				var reader = new RowsetReader();
				ExecuteQueryReader(report, reader);
				return reader.Rowset.Data.Select(r => r[0]).ToList();
			}

			// Returned when the column could not be resolved or has no member list.
			return new List<Object>();
		}

		private TablesResponse GetQuerySchema(Connection Conn)
		{
			// GetOrAdd may run the factory more than once under concurrent first calls. A failing
			// request throws and nothing is cached, so the next call retries.
			return _schemas.GetOrAdd(GetConnectionSessionKey(Conn), k => Request<TablesResponse>(Conn, "query/schema"));
		}

		/// <summary>
		/// Exceptions are never converted here; they propagate as raised.
		/// </summary>
		protected override bool TryConvertException(Exception originalEx, out Exception newException)
		{
			newException = null;
			return false;
		}


		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
		{
			throw new NotImplementedException();
		}

		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
		{
			throw new NotImplementedException();
		}

		protected override List<Dictionary<string, String>> GetLevelMembersImpl(Connection Conn, string UniqueName)
		{
			throw new NotImplementedException();
		}

		protected override List<Dictionary<string, String>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
		{
			throw new NotImplementedException();
		}

		protected override List<Dictionary<string, String>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
		{
			throw new NotImplementedException();
		}

		protected override void InitSession(Connection Conn, string key)
		{
			throw new NotImplementedException();
		}

		protected override bool IsAdomdException(Exception ex) => throw new NotImplementedException();

		protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
		{
			throw new NotImplementedException();
		}

		public override object ExecuteNonQuery(Connection Conn, string Mdx) => throw new NotImplementedException();
		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, TalmeVio.Data.AnalysisServices.MdxCommandPropertyCollection commandProperties = null) => throw new NotImplementedException();
		public override System.IO.Stream ExecuteQueryReader(Connection Conn, string Mdx) => throw new NotImplementedException();
		public override System.IO.Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx) => throw new NotImplementedException();
		protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough) => throw new NotImplementedException();
		protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler) => throw new NotImplementedException();
		public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions) => throw new NotImplementedException();
		protected override void DoExecuteWritebackAsync(Object args) => throw new NotImplementedException();
		protected override void ExecuteDataReader(Connection Conn, string Mdx, Action<IDataReader> action) => throw new NotImplementedException();

		/// <summary>
		/// Only TabularReport queries run. The executor is disposed once Execute has streamed rows
		/// to the handler.
		/// </summary>
		public override void ExecuteQueryReader(ITableQuery Report, RowsetReaderHandler Handler)
		{
			if (Report is TalmeVio.Data.TabularDefinition.TabularReport tabRep)
			{
				using (var executor = new TabularReportExecutor(this, tabRep))
				{
					executor.Execute(Handler);
				}
			}
			else throw new NotImplementedException();
		}
		public override void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action) => throw new NotImplementedException();
		public override string GetCommandText(TalmeVio.Data.ReportDefinition.Report Report) => GetCommandText(Report as ITableQuery);
		/// <summary>
		/// QueryModifier wrappers are unwrapped recursively. For a TabularReport the command text
		/// is the JSON the executor would send.
		/// </summary>
		public override string GetCommandText(ITableQuery Query)
		{
			if (Query is TalmeVio.Data.Relational.QueryModifier qm)
				return GetCommandText(qm.Query);

			if (Query is TalmeVio.Data.TabularDefinition.TabularReport tabRep)
			{
				using (var executor = new TabularReportExecutor(this, tabRep))
				{
					return executor.GetJson();
				}
			}
			return base.GetCommandText(Query);
		}

		public override bool TryGetPivotDataDefinition(Connection Conn, out TalmeVio.Data.PivotDefinition.Database Db)
		{
			throw new NotImplementedException("Pivot views on ApplicationInsights are not currently suported.");
		}

		/// <summary>
		/// Shared empty result for unsupported schemas and relationships.
		/// </summary>
		static readonly List<Dictionary<string, string>> _emptyMetadata = new List<Dictionary<string, string>>();
		/// <summary>
		/// Filled once by the static constructor and returned as-is by GetColumnMembers for From
		/// and To.
		/// </summary>
		static readonly List<object> DefaultDateMembers = new List<object>();
		static readonly List<object> DefaultIntervalMembers = new List<object>();
		/// <summary>
		/// Maps a singular table prefix to its plural form. GetTableNamePart uses it, and
		/// GetColumnMembers relies on it when matching schema rows.
		/// </summary>
		static readonly Dictionary<string, string> TableNameMapping = new Dictionary<string, string>()
		{
			{ "availabilityResult", "availabilityResults" },
			{ "browserTiming", "browserTimings" },
			{ "customEvent", "customEvents" },
			{ "dependency", "dependencies" },
			{ "exception", "exceptions" },
			{ "pageView", "pageViews" },
			{ "performanceCounter", "performanceCounters" },
			{ "request", "requests" },
			{ "trace", "traces" },
			{ "user", "users" },
		};

		/// <summary>
		/// XmlConvert writes TimeSpans as ISO 8601 durations: 30 minutes becomes "PT30M", 4 hours
		/// "PT4H", 24 hours "P1D" and 7 days "P7D". The member lists therefore hold duration
		/// strings, ordered from shortest to longest.
		/// </summary>
		static DataAccessor()
		{
			DefaultDateMembers.Add(System.Xml.XmlConvert.ToString(TimeSpan.FromMinutes(30)));
			DefaultDateMembers.Add(System.Xml.XmlConvert.ToString(TimeSpan.FromHours(1)));
			DefaultDateMembers.Add(System.Xml.XmlConvert.ToString(TimeSpan.FromHours(4)));
			DefaultDateMembers.Add(System.Xml.XmlConvert.ToString(TimeSpan.FromHours(12)));
			DefaultDateMembers.Add(System.Xml.XmlConvert.ToString(TimeSpan.FromHours(24)));
			DefaultDateMembers.Add(System.Xml.XmlConvert.ToString(TimeSpan.FromHours(48)));
			DefaultDateMembers.Add(System.Xml.XmlConvert.ToString(TimeSpan.FromDays(3)));
			DefaultDateMembers.Add(System.Xml.XmlConvert.ToString(TimeSpan.FromDays(7)));
			DefaultDateMembers.Add(System.Xml.XmlConvert.ToString(TimeSpan.FromDays(30)));

			DefaultIntervalMembers.Add(System.Xml.XmlConvert.ToString(TimeSpan.FromHours(1)));
			DefaultIntervalMembers.Add(System.Xml.XmlConvert.ToString(TimeSpan.FromDays(1)));
		}
	}
}
