// Stand-in for Simple.OData.Client: a fluent OData query (entity set or unbound function with $select, $filter,
// $orderby, $skip, $top) turned into a URL, sent with HttpClient, and its JSON answer read as dictionaries.
// $metadata of OData v4 is read with the Microsoft.OData.Edm stand-in; v1-v3 metadata is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using Newtonsoft.Json.Linq;

namespace Simple.OData.Client
{
	public class ODataClientSettings
	{
		public ODataClientSettings(string baseUri, ICredentials credentials = null) { BaseUri = new Uri(baseUri.EndsWith("/") ? baseUri : baseUri + "/"); Credentials = credentials; }
		public Uri BaseUri { get; set; }
		public ICredentials Credentials { get; set; }
	}

	/// <summary>Kept so that the callers' "make sure the adapter assembly is loaded" calls compile; nothing to load here.</summary>
	public static class V3Adapter { public static void Reference() { } }
	public static class V4Adapter { public static void Reference() { } }

	public interface IFluentClient<T, FT> where T : class
	{
		FT Select(IEnumerable<string> columns);
		FT Filter(string filter);
		FT OrderBy(string column);
		FT OrderByDescending(string column);
		FT Skip(long count);
		FT Top(long count);
		Task<string> GetCommandTextAsync();
	}

	public interface IBoundClient<T> : IFluentClient<T, IBoundClient<T>> where T : class
	{
		Task<IEnumerable<T>> FindEntriesAsync();
	}

	public interface IUnboundClient<T> : IFluentClient<T, IUnboundClient<T>> where T : class
	{
		IUnboundClient<T> Function(string functionName);
		IUnboundClient<T> Set(IDictionary<string, object> value);
		Task<IEnumerable<T>> ExecuteAsEnumerableAsync();
	}

	public class ODataClient
	{
		readonly ODataClientSettings _settings;

		public ODataClient(ODataClientSettings settings) { _settings = settings; }

		public IBoundClient<IDictionary<string, object>> For(string collectionName) { return new FluentClient(this, collectionName, null); }

		public IUnboundClient<T> Unbound<T>() where T : class
		{
			// Any T other than IDictionary<string, object> throws NotSupportedException in this
			// stub, unlike Simple.OData.Client, which can also map results onto typed classes.
			if (typeof(T) != typeof(IDictionary<string, object>))
				throw new NotSupportedException("Only dictionary results are supported.");
			return (IUnboundClient<T>)(object)new FluentClient(this, null, null);
		}

		/// <summary>The service's metadata model (Microsoft.OData.Edm.IEdmModel for OData v4).</summary>
		public async Task<object> GetMetadataAsync()
		{
			var text = await GetStringAsync("$metadata").ConfigureAwait(false);
			IEdmModel model;
			IEnumerable<Microsoft.OData.Edm.Validation.EdmError> errors;
			using (var reader = XmlReader.Create(new StringReader(text)))
				if (EdmxReader.TryParse(reader, out model, out errors) || model != null)
					return model;
			throw new NotSupportedException("The service's metadata could not be read (only OData v4 is supported): " + string.Join("; ", errors));
		}

		internal async Task<string> GetStringAsync(string relativeUri)
		{
			using (var handler = new HttpClientHandler { Credentials = _settings.Credentials })
			using (var http = new HttpClient(handler))
			using (var response = await http.GetAsync(new Uri(_settings.BaseUri, relativeUri)).ConfigureAwait(false))
			{
				var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				if (!response.IsSuccessStatusCode)
					throw new WebRequestException(response.StatusCode, response.ReasonPhrase, body);
				return body;
			}
		}

		/// <summary>Reads the rows of an OData JSON answer: v4 "value", v2/v3 "d"/"d.results", or a single object.</summary>
		internal static IEnumerable<IDictionary<string, object>> ReadRows(string json)
		{
			var token = JToken.Parse(json);
			if (token is JObject o)
				token = o["value"] ?? (o["d"] is JObject d ? d["results"] ?? d : o["d"]) ?? o;
			IEnumerable<JToken> rows = token is JArray a ? a.Children() : (IEnumerable<JToken>)new[] { token };
			return rows.Select(r => r is JObject ro
				? (IDictionary<string, object>)ro.Properties().Where(p => !p.Name.Contains("@") && p.Name != "__metadata").ToDictionary(p => p.Name, p => Value(p.Value))
				: new Dictionary<string, object> { { "value", Value(r) } }).ToList();
		}

		/// <summary>
		/// Nested objects and arrays come back as their JSON text in this stub, whereas
		/// Simple.OData.Client gives them as nested dictionaries and collections.
		/// </summary>
		static object Value(JToken t) { return t is JValue v ? v.Value : t.ToString(); }
	}

	class FluentClient : IBoundClient<IDictionary<string, object>>, IUnboundClient<IDictionary<string, object>>
	{
		readonly ODataClient _client;
		readonly string _collection;
		string _function;
		IDictionary<string, object> _parameters;
		readonly List<string> _select = new List<string>(), _filter = new List<string>(), _order = new List<string>();
		long? _skip, _top;

		internal FluentClient(ODataClient client, string collection, string function) { _client = client; _collection = collection; _function = function; }

		public FluentClient Select(IEnumerable<string> columns) { _select.AddRange(columns); return this; }
		public FluentClient Filter(string filter) { _filter.Add("(" + filter + ")"); return this; }
		public FluentClient OrderBy(string column) { _order.Add(column); return this; }
		public FluentClient OrderByDescending(string column) { _order.Add(column + " desc"); return this; }
		public FluentClient Skip(long count) { _skip = count; return this; }
		public FluentClient Top(long count) { _top = count; return this; }

		IBoundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IBoundClient<IDictionary<string, object>>>.Select(IEnumerable<string> c) { return Select(c); }
		IBoundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IBoundClient<IDictionary<string, object>>>.Filter(string f) { return Filter(f); }
		IBoundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IBoundClient<IDictionary<string, object>>>.OrderBy(string c) { return OrderBy(c); }
		IBoundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IBoundClient<IDictionary<string, object>>>.OrderByDescending(string c) { return OrderByDescending(c); }
		IBoundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IBoundClient<IDictionary<string, object>>>.Skip(long n) { return Skip(n); }
		IBoundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IBoundClient<IDictionary<string, object>>>.Top(long n) { return Top(n); }
		IUnboundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IUnboundClient<IDictionary<string, object>>>.Select(IEnumerable<string> c) { return Select(c); }
		IUnboundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IUnboundClient<IDictionary<string, object>>>.Filter(string f) { return Filter(f); }
		IUnboundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IUnboundClient<IDictionary<string, object>>>.OrderBy(string c) { return OrderBy(c); }
		IUnboundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IUnboundClient<IDictionary<string, object>>>.OrderByDescending(string c) { return OrderByDescending(c); }
		IUnboundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IUnboundClient<IDictionary<string, object>>>.Skip(long n) { return Skip(n); }
		IUnboundClient<IDictionary<string, object>> IFluentClient<IDictionary<string, object>, IUnboundClient<IDictionary<string, object>>>.Top(long n) { return Top(n); }

		public IUnboundClient<IDictionary<string, object>> Function(string functionName) { _function = functionName; return this; }
		public IUnboundClient<IDictionary<string, object>> Set(IDictionary<string, object> value) { _parameters = value; return this; }

		public Task<string> GetCommandTextAsync() { return Task.FromResult(CommandText()); }

		public async Task<IEnumerable<IDictionary<string, object>>> FindEntriesAsync()
		{
			return ODataClient.ReadRows(await _client.GetStringAsync(CommandText()).ConfigureAwait(false));
		}

		public Task<IEnumerable<IDictionary<string, object>>> ExecuteAsEnumerableAsync() { return FindEntriesAsync(); }

		string CommandText()
		{
			string path = _collection != null ? Uri.EscapeDataString(_collection)
				: Uri.EscapeDataString(_function) + "(" + string.Join(",", (_parameters ?? new Dictionary<string, object>()).Select(p => p.Key + "=" + Literal(p.Value))) + ")";
			var options = new List<string>();
			if (_select.Count > 0) options.Add("$select=" + Uri.EscapeDataString(string.Join(",", _select)));
			if (_filter.Count > 0) options.Add("$filter=" + Uri.EscapeDataString(string.Join(" and ", _filter)));
			if (_order.Count > 0) options.Add("$orderby=" + Uri.EscapeDataString(string.Join(",", _order)));
			if (_skip.HasValue) options.Add("$skip=" + _skip.Value);
			if (_top.HasValue) options.Add("$top=" + _top.Value);
			return options.Count == 0 ? path : path + "?" + string.Join("&", options);
		}

		static string Literal(object v)
		{
			if (v == null) return "null";
			if (v is bool b) return b ? "true" : "false";
			if (v is DateTime d) return d.ToString("yyyy-MM-ddTHH:mm:ssZ");
			if (v is IFormattable f && !(v is string)) return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
			return "'" + Uri.EscapeDataString(v.ToString().Replace("'", "''")) + "'";
		}
	}

	public class WebRequestException : Exception
	{
		public WebRequestException(HttpStatusCode code, string reason, string response) : base(reason) { Code = code; Response = response; }
		public HttpStatusCode Code { get; private set; }
		public string Response { get; private set; }
	}
}
