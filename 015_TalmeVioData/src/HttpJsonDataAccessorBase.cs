/*
 * Builds and sends HTTP requests for derived data-source accessors and turns the responses into
 * JSON objects, XML documents, zip archives, CSV readers, strings or bytes. Each typed request
 * method sets a default Accept type and then hands a response reader to the ExecuteRequest chain,
 * which runs inside ExecuteCommandWithRetry. On each attempt the config passes through the derived
 * CheckConfig and the derived CreateRequest builds the message. SendRequest sends it under a
 * timeout and a user-cancel token, and the response goes to Net.CheckResponse and
 * OnAfterSendSuccessful before the reader runs. JSON requests also turn error bodies into provider
 * exceptions through the derived IsError and CreateException, and static helpers read JSON arrays
 * token by token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using LumenWorks.Framework.IO.Csv;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Resources;
using TalmeVio.Reflection;
using Newtonsoft.Json.Linq;
using TalmeVio.Data.Login;
using Microsoft.CSharp.RuntimeBinder;

namespace TalmeVio.Data
{
	using System.ComponentModel;
	using System.Net.Http.Headers;

	using TalmeVio.Data.AnalysisServices;
	using TalmeVio.Data.Cache;

    /// <summary>
    /// A base class for Json-over-HTTP data source accessors, to centralise common configuration
    /// and request parsing logic.
    /// </summary>
    public abstract class HttpJsonDataAccessorBase : DataAccessorBase
    {
	    /// <summary>
	    /// Holds the user-cancel source of the request now inside SendRequest, and is cleared in
	    /// its finally block; Cancel reads it into a local first, so a concurrent clear cannot null
	    /// it between the check and the call.
	    /// </summary>
	    private CancellationTokenSource _currentOperationCancellationTokenSource;

	    protected HttpJsonDataAccessorBase(System.Globalization.CultureInfo currentCulture, ITalmeVioLogger logger = null, IUserCache cache = null, Alias.IConnectionAliasCollection aliases = null)
		    : base(currentCulture, logger, cache, aliases)
	    {
		}

		/// <summary>
		/// Because the generic HttpJsonDataAccessorBase often performs all OAuth flows in-memory
		/// and does not launch browser interaction through the user's default browser (as Dorrilia does),
		/// it cannot enforce user identity, as the identity in the logged in IUserContext will be TalmeVio ID
		/// and not the ID using the other provider (e.g. QV, MSAS, etc.).
		/// </summary>
	    public override bool CanEnforceUserIdentity => false;

		/// <summary>
		/// Every send in this class goes through this client, which each derived accessor supplies.
		/// </summary>
		protected abstract IHttpClient HttpClient { get; }

	    /// <summary>
	    /// Provider-specific checks for the given config.  Populates standard config (timeout, etc.)
	    /// before the really specific stuff (source info, headers, etc.)
	    /// </summary>
	    /// <param name="config"></param>
	    protected abstract RequestConfiguration CheckConfig(RequestConfiguration config);

	    /// <summary>
		/// Create a new request object based on the source configuration and request method parameters.
		/// </summary>
		/// <param name="conn"></param>
		/// <param name="path"></param>
		/// <param name="config"></param>
		/// <returns></returns>
		protected abstract HttpRequestMessage CreateRequest(Connection conn, string path, RequestConfiguration config);

		/// <summary>
		/// Runs after Net.CheckResponse has accepted the response and before any result reader
		/// touches the body, both in the retried executor and in the body-less SendRequest action.
		/// </summary>
		public abstract void OnAfterSendSuccessful(Connection conn, RequestConfiguration config, HttpRequestMessage req, HttpResponseMessage resp);

		/// <summary>
		/// Some providers (like Qlik, GoogleSheets, etc.) return errors in 200 responses;
		/// this method allows the sub-classes to check for that and return a HTTP style status code.
		/// </summary>
		protected virtual bool CanHaveErrorIn200Response => false;

		/// <summary>
		/// Called with a null exception on a 200 result when CanHaveErrorIn200Response is true, and
		/// with the caught exception after an HTTP failure, where errorObj may be default(T) if the
		/// error body would not deserialize.
		/// </summary>
		protected abstract bool IsError(object errorObj, HttpRequestExceptionWithDetails ex);

		protected abstract Exception CreateException(object errorObj, HttpRequestExceptionWithDetails ex);

		/// <summary>
		/// Wraps the provider-specific exception in a DataProviderException carrying the
		/// connection's data provider name and LangID.
		/// </summary>
		private Exception CreateAndWrapException(Connection conn, object errorObj, HttpRequestExceptionWithDetails ex)
		{
			Exception e = CreateException(errorObj, ex);
			return DataProviderException.Create(GetDataProviderName(conn), e, LangID);
		}

		protected static string CombineUrls(string url, string path)
		{
			if (!url.EndsWith("/"))
				url += '/';

			return url + path;
		}

		/// <summary>
		/// Shared instance that callers can assign to config.method for PATCH requests.
		/// </summary>
		protected static HttpMethod HttpMethodPatch = new HttpMethod("PATCH");

        /// <summary>
        /// Must be called with the reader on the start of an object, array or constructor, and
        /// throws otherwise; it leaves the reader on the matching end token.
        /// </summary>
        internal static void Skip(JsonTextReader reader)
		{
			JsonToken s = reader.TokenType, e;
			switch (s)
			{
				case JsonToken.StartObject:
					e = JsonToken.EndObject;
					break;
				case JsonToken.StartArray:
					e = JsonToken.EndArray;
					break;
				case JsonToken.StartConstructor:
					e = JsonToken.EndConstructor;
					break;
				default:
					throw new InvalidOperationException();
			}

			// Depth counts only nested containers of the same kind, e.g. on [1,[2],3] the inner
			// "[" raises it to 1, its "]" drops it to 0, and the final "]" at depth 0 ends the
			// loop.
			int depth = 0;

			while (reader.Read())
			{
				if (reader.TokenType == e)
				{
					if (depth == 0)
						break;

					depth--;
				}
				else if (reader.TokenType == s)
				{
					depth++;
				}
			}
		}

		/// <summary>
		/// Parses a "name=value; name=value" string, e.g. GetCookie("sid=abc; lang=en", "LANG")
		/// gives "en". Names are trimmed and compared case-insensitively, and splitting at the
		/// first "=" keeps later "=" signs in the value. A bare name without "=" gives "", and no
		/// match gives null.
		/// </summary>
		protected static string GetCookie(string cookies, string cookieName)
		{
			foreach (string keyValuePair in cookies.Split(';'))
			{
				string[] c = keyValuePair.Split(new[] { '=' }, 2);
				if (c[0].Trim().Equals(cookieName, StringComparison.OrdinalIgnoreCase))
				{
					if (c.Length != 2)
						return "";
					return c[1];
				}
			}

			return null;
		}

		#region Request executors

		/// <summary>
		/// Replaces any existing query on uri with config.query in enumeration order; values are
		/// escaped with Uri.EscapeDataString but keys are not, e.g. {q:"a b", n:"1"} gives
		/// "?q=a%20b&amp;n=1". A null query returns uri unchanged.
		/// </summary>
		internal Uri AddQuery(RequestConfiguration config, Uri uri)
		{
			if (config.query == null)
				return uri;

			StringBuilder sb = new StringBuilder();
			string separator = "";
			foreach (KeyValuePair<string, string> q in config.query)
			{
				sb.Append(separator + q.Key + "=" + Uri.EscapeDataString(q.Value));
				separator = "&";
			}
			UriBuilder ub = new UriBuilder(uri) { Query = sb.ToString() };
			return ub.Uri;
		}

		/// <summary>
		/// Reads the whole body into T through the default JsonSerializer path.
		/// </summary>
		internal T JsonRequest<T>(Connection conn, string path, RequestConfiguration config = null)
		{
			return JsonRequestExec<T>(conn, path, config, ExecuteRequest<T>);
		}

		/// <summary>
		/// readResult reads the body token by token instead of building T in one deserialize call.
		/// </summary>
		internal T JsonRequestStream<T>(Connection conn, string path, Func<JsonTextReader, T> readResult,
			RequestConfiguration config = null)
		{
			return JsonRequestExec<T>(conn, path, config, delegate (Connection con, string pth, RequestConfiguration cfg) { return ExecuteRequest(con, pth, cfg, readResult); });
		}

		private T JsonRequestExec<T>(Connection conn, string path, RequestConfiguration config, Func<Connection, string, RequestConfiguration, T> exec)
		{
			try
			{
				T result = exec(conn, path, config);
				// Providers that report failures inside 200 bodies have the parsed result checked
				// before it is returned.
				if (CanHaveErrorIn200Response)
				{
					if (IsError(result, null))
					{
						throw CreateAndWrapException(conn, result, null);
					}
				}

				return result;
			}
			catch (HttpRequestExceptionWithDetails ex)
			{
				// Best-effort parse of the error body; if it is not JSON of shape T, result stays
				// default(T) and IsError decides from the exception alone.
				T result = default(T);
				try
				{
					result = JsonConvert.DeserializeObject<T>(ex.Content);
				}
				catch { }

				if (IsError(result, ex))
				{
					throw CreateAndWrapException(conn, result, ex);
				}

				// Errors the provider does not recognise are rethrown with their original stack
				// trace.
				throw;
			}
		}

		internal XmlDocument XmlRequest(Connection conn, string path, RequestConfiguration config = null)
		{
			config = CheckConfig(config);
			// The config is cloned before Accept is set, so the instance returned by CheckConfig
			// (possibly the caller's or a shared one) stays unchanged; the other typed requests
			// below follow the same pattern.
			if (config.accept == null)
			{
				config = config.Clone();
				config.accept = "application/xml";
			}
			return ExecuteRequest(conn, path, config, (resp) =>
			{
				// The whole body is loaded into the document here, because ExecuteRequest disposes
				// the response as soon as this reader returns.
				using (Stream s = resp.Content.ReadAsStreamAsync().Result)
				using (StreamReader sr = new StreamReader(s))
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(sr);
					return doc;
				}
			});
		}

		internal ZipArchive ZipRequest(Connection conn, string path, RequestConfiguration config = null)
		{
			config = CheckConfig(config);
			if (config.accept == null)
			{
				config = config.Clone();
				config.accept = "application/octet-stream";
			}
			return ExecuteRequest(conn, path, config, (resp) =>
			{
				ZipArchive archive;
				using (Stream s = resp.Content.ReadAsStreamAsync().Result)
					archive = new ZipArchive(s, ZipArchiveMode.Read);

				return archive;
			});
		}

		internal void CsvRequest(Connection conn, string path, Action<CsvReader> readResult, RequestConfiguration config = null)
		{
			config = CheckConfig(config);
			if (config.accept == null)
			{
				config = config.Clone();
				config.accept = "text/csv";
			}

			// The defaults are a header row and a comma. The custom property "HasHeaders" is read
			// through SchemaStringToBool, and only the first character of "Delimiter" is used,
			// e.g. ";x" gives ';'.
			bool hasHeaders = true;
			char delim = ',';

			if (config.customProperties != null)
			{
				if (config.customProperties.TryGetValue("HasHeaders", out string hasHeadersStr))
					hasHeaders = SchemaStringToBool(hasHeadersStr);
				if (config.customProperties.TryGetValue("Delimiter", out string delimStr))
					delim = delimStr[0];
			}

			ExecuteRequest(conn, path, config, (resp) =>
			{
				using (Stream s = resp.Content.ReadAsStreamAsync().Result)
				using (StreamReader sr = new StreamReader(s))
				using (CsvReader csv = new CsvReader(sr, hasHeaders, delim))
				{
					// readResult must finish with the CSV reader before returning, since the
					// reader, stream and response are disposed straight after; the 0 only
					// satisfies the generic executor.
					readResult(csv);
					return 0;
				}
			});
		}

		internal string StringRequest(Connection conn, string path, RequestConfiguration config = null)
		{
			string getResult(HttpResponseMessage resp) => resp.Content.ReadAsStringAsync().Result;

			config = CheckConfig(config);
			if (config.accept == null)
			{
				config = config.Clone();
				config.accept = "text/plain";
			}
			return ExecuteRequest(conn, path, config, getResult);
		}

		internal byte[] BinaryRequest(Connection conn, string path, RequestConfiguration config = null)
		{
			byte[] getResult(HttpResponseMessage resp) => resp.Content.ReadAsByteArrayAsync().Result;

			config = CheckConfig(config);
			if (config.accept == null)
			{
				config = config.Clone();
				config.accept = "*/*";
			}
			return ExecuteRequest(conn, path, config, getResult);
		}

		internal void StreamRequest(Connection conn, string path, RequestConfiguration config, Action<HttpResponseMessage> getResult)
		{
			config = CheckConfig(config);
			if (config.accept == null)
			{
				config = config.Clone();
				config.accept = "*/*";
			}
			ExecuteRequest(conn, path, config, (resp) =>
			{
				// getResult gets the live response and must consume it here, because it is
				// disposed once the callback returns.
				getResult(resp);
				return 0;
			});
		}

		private string ExecuteRequest(Connection conn, string path, RequestConfiguration config)
		{
			return ExecuteRequest(conn, path, config, (resp) =>
			{
				return resp.Content.ReadAsStringAsync().Result;
			});
		}

		/// <summary>
		/// A fresh JsonSerializer with default settings builds T from the reader that
		/// Net.ReadJsonFromResponse provides over the body.
		/// </summary>
		private T ExecuteRequest<T>(Connection conn, string path, RequestConfiguration config)
		{
			return ExecuteRequest<T>(conn, path, config, (jsonReader)=>
			{
				return new JsonSerializer().Deserialize<T>(jsonReader);
			});
		}

		private T ExecuteRequest<T>(Connection conn, string path, RequestConfiguration config, Func<JsonTextReader, T> getResult)
		{
			return ExecuteRequest<T>(conn, path, config, (resp) => Net.ReadJsonFromResponse(resp, getResult, _logger));
		}

		/// <summary>
		/// Core executor that every typed request reaches. The lambda can run more than once under
		/// ExecuteCommandWithRetry, so each attempt rebuilds the request for the connection it is
		/// given. The result comes from whichever attempt assigns it and stays default(T) if none
		/// does.
		/// </summary>
		private T ExecuteRequest<T>(Connection conn, string path, RequestConfiguration config, Func<HttpResponseMessage, T> getResult)
		{
			T result = default(T);

			ExecuteCommandWithRetry(conn,
				c =>
				{
					// Reassigning the captured config means later attempts start from the already
					// checked configuration.
					config = CheckConfig(config);

					using (HttpRequestMessage req = CreateRequest(c, path, config))
					{
						DateTimeOffset startTime = DateTimeOffset.UtcNow;

						using (HttpResponseMessage resp = SendRequest(req, config))
						{
							Net.CheckResponse(req, resp, startTime);
							OnAfterSendSuccessful(c, config, req, resp);

							// getResult runs while the response is still open, and whatever it
							// returns must not need the response stream after disposal.
							result = getResult(resp);
						}
					}
				}
			);

			return result;
		}

		/// <summary>
		/// Blocking send under one linked token that combines a timeout and a user-cancel source.
		/// The timeout comes from config.Timeout in seconds and defaults to 100 when it is null, so
		/// Timeout = 30 gives a 30 s limit. The user source can be triggered by Cancel or by the
		/// liveliness monitor.
		/// </summary>
		protected HttpResponseMessage SendRequest(HttpRequestMessage req, RequestConfiguration config)
		{
			HttpRequestTimeoutMonitor timeoutMonitor = null;

			try
			{
				TimeSpan timeout = TimeSpan.FromSeconds(config.Timeout ?? 100);

				using (CancellationTokenSource uiCancellationTokenSource = new CancellationTokenSource())
				using (CancellationTokenSource timeoutCancellationTokenSource = new CancellationTokenSource(timeout))
				using (CancellationTokenSource linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(uiCancellationTokenSource.Token, timeoutCancellationTokenSource.Token))
				using (timeoutMonitor = CheckAndCreateTimeoutMonitor(req, config, uiCancellationTokenSource))
				using (_logger.InformationTimer("Sending {method} request to {url}", req.Method, Net.SanitizeUriForLogs(req.RequestUri)).WithTarget(req.RequestUri))
				{
					// The monitor's timeout event is routed to the base OnPromptForCancel, which
					// can set Cancel to stop the request.
					if (timeoutMonitor != null)
					{
						timeoutMonitor.RequestTimeout += LivelinessMonitor_RequestTimeout;
					}

					// Published so that Cancel, called from another thread, can stop this request.
					_currentOperationCancellationTokenSource = uiCancellationTokenSource;

					try
					{
						Task<HttpResponseMessage> t = SendRequestAsync(req, config, linkedCancellationTokenSource);
						return t.Result;
					}
					catch (Exception e) when (uiCancellationTokenSource.IsCancellationRequested)
					{
						throw new QueryCancelledException("Query cancelled by the user.", e);
					}
					catch (Exception e) when (timeoutCancellationTokenSource.IsCancellationRequested)
					{
						throw new TimeoutException($"Request to {req.RequestUri} timed out after {timeout.TotalSeconds} seconds.", e);
					}
					catch (Exception e)
					{
						Net.WrapAndThrowResponseException(e);
						throw;
					}
				}
			}
			finally
			{
				// Runs even if setup throws; it unhooks the handler so the monitor no longer
				// refers to this accessor, while the monitor itself is disposed by its using
				// block.
				if (timeoutMonitor != null)
				{
					timeoutMonitor.RequestTimeout -= LivelinessMonitor_RequestTimeout;
				}

				_currentOperationCancellationTokenSource = null;
			}
		}

		private void LivelinessMonitor_RequestTimeout(object sender, CancelEventArgs e)
		{
			base.OnPromptForCancel(sender, e);
		}

		/// <summary>Set to true to enable servers which can prompt for
		/// cancel on slow responses and pulse liveliness probes.</summary>
		public bool UseLivelinessProbes { get; set; }

		/// <summary>Set to true for Dataset and ETL Connections, where an expected long
		/// response might exceed the command timeout, and false otherwise.</summary>
		protected virtual bool RequestHasLivelinessProbe(HttpRequestMessage req, RequestConfiguration config)
		{
			return false;
		}

		protected virtual TimeSpan GetLivelinessTimeout()
		{
			return TimeSpan.FromSeconds(10);
		}

		/// <summary>
		/// An infinite repeat makes the monitor's timer fire only once, after GetLivelinessTimeout
		/// (10 s by default).
		/// </summary>
		protected virtual TimeSpan GetLivelinessRepeat()
		{
			return Timeout.InfiniteTimeSpan;
		}

		private HttpRequestTimeoutMonitor CheckAndCreateTimeoutMonitor(HttpRequestMessage req, RequestConfiguration config, CancellationTokenSource cts)
		{
			// A monitor is created only when the accessor-wide switch and the per-request check
			// both agree.
			if (!UseLivelinessProbes || !RequestHasLivelinessProbe(req, config))
				return null;

			return CreateTimeoutMonitor(req, config, cts);
		}

		/// <summary>Override this to make a provider specific monitor if needed.</summary>
		protected virtual HttpRequestTimeoutMonitor CreateTimeoutMonitor(HttpRequestMessage req, RequestConfiguration config, CancellationTokenSource cts)
		{
			return new HttpRequestTimeoutMonitor(_logger, GetLivelinessTimeout(), GetLivelinessRepeat(), cts);
		}

        /// <summary>
        /// ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed later
        /// by the result readers. Without cts, no config timeout or user cancel applies.
        /// </summary>
        protected Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage req, RequestConfiguration config, CancellationTokenSource cts = null)
        {
	        Net.SanitizeUri(req.RequestUri);

	        AddLoggingHeaders(config, req);

            _logger.Verbose("Sending {method} request to {url}", req.Method, Net.SanitizeUriForLogs(req.RequestUri));
            _logger.Information("Trace info: TraceId={TraceId:l}, SpanId={SpanId:l}");

            if (cts != null)
                return HttpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return HttpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        }

        /// <summary>
        /// Adds the session and request ids from the logger's pushed properties, plus trace and
        /// client-version headers, and never replaces a header already on the request. Any failure
        /// is only traced, so header problems do not stop the send.
        /// </summary>
        protected virtual void AddLoggingHeaders(RequestConfiguration config, HttpRequestMessage req)
        {
	        try
	        {
		        AddLogHeaderIfMissing(req, "X-Client-Session-Id", "Client-Session-Id");
		        AddLogHeaderIfMissing(req, "X-Client-Request-Id", "Client-Request-Id");

		        // the "X-Tracepath" header can be added for all HTTP requests so there is no need for a corresponding logrLoggerProperty name
		        if (!req.Headers.Contains("X-Tracepath"))
		        {
			        req.Headers.Add("X-Tracepath", "DorriliaXL");
		        }
		        if (!req.Headers.Contains("X-Client-Version"))
		        {
			        req.Headers.Add("X-Client-Version", Assembly.GetVersion().ToString());
		        }
	        }
	        catch (Exception e)
	        {
				System.Diagnostics.Trace.Write("Error in AddLoggingHeaders: " + e.Message);
	        }
        }

        /// <summary>
        /// Only a string-valued pushed property produces a header, and the value goes through
        /// Net.SanitizeHeaderValue first; a missing or non-string property adds nothing.
        /// </summary>
        protected void AddLogHeaderIfMissing(HttpRequestMessage req, string headerName, string loggerName)
        {
	        if (!req.Headers.Contains(headerName))
	        {
		        string clientSessionId = _logger.GetPushedProperty(loggerName) as string;
		        if (clientSessionId != null)
		        {
			        string headerValue = Net.SanitizeHeaderValue(clientSessionId);
			        req.Headers.Add(headerName, headerValue);
		        }
	        }
        }

        /// <summary>
        /// A single async attempt with no retry and no cancellation token, so neither
        /// config.Timeout nor Cancel applies. The response is checked and passed to
        /// OnAfterSendSuccessful, then discarded.
        /// </summary>
        internal async Task SendRequestAsync(Connection conn, string path, RequestConfiguration config = null)
        {
	        config = CheckConfig(config);
	        using (HttpRequestMessage req = CreateRequest(conn, path, config))
	        {
		        DateTimeOffset startTime = DateTimeOffset.UtcNow;

		        using (HttpResponseMessage resp = await SendRequestAsync(req, config))
		        {
			        Net.CheckResponse(req, resp, startTime);
			        OnAfterSendSuccessful(conn, config, req, resp);
		        }
	        }
        }

        /// <summary>
        /// Maps a 401 carried by HttpRequestExceptionWithDetails to a fixed error code; every other
        /// exception reports no code, with errorCode set to 0.
        /// </summary>
        protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
        {
	        var httpException = ex as HttpRequestExceptionWithDetails;
	        if (httpException != null && httpException.StatusCode == HttpStatusCode.Unauthorized)
	        {
		        errorCode = 1996553985;
		        return true;
	        }

	        errorCode = 0;
	        return false;
        }

        #endregion

        #region Actions

        /// <summary>
        /// The same retried flow as the typed executor, but no body is read; the outcome comes from
        /// the status check and OnAfterSendSuccessful.
        /// </summary>
        internal void SendRequest(Connection conn, string path, RequestConfiguration config = null)
        {
	        ExecuteCommandWithRetry(conn,
		        c =>
		        {
			        config = CheckConfig(config);
			        using (HttpRequestMessage req = CreateRequest(c, path, config))
			        {
				        DateTimeOffset startTime = DateTimeOffset.UtcNow;

				        using (HttpResponseMessage resp = SendRequest(req, config))
				        {
					        Net.CheckResponse(req, resp, startTime);
					        OnAfterSendSuccessful(c, config, req, resp);
				        }
			        }
		        }
			);
        }

        #endregion

        /// <inheritdoc />
        public override void Cancel()
        {
	        // If SendRequest has already disposed the source, the resulting
	        // ObjectDisposedException is ignored because that request is finished.
	        CancellationTokenSource cts = _currentOperationCancellationTokenSource;
	        try
	        {
		        cts?.Cancel();
	        }
	        catch (ObjectDisposedException) {}

	        // base.Cancel runs whether or not an HTTP request was in flight.
	        base.Cancel();
        }

        protected void ConfigureStandardRequestHeaders(HttpRequestMessage request)
		{
		}

        public void ConfigureCommandRequest(RequestConfiguration config, Connection conn)
		{
			// conn.CommandTimeout is read by SendRequest as seconds; a null value leaves the 100 s
			// default.
			config.Timeout = conn.CommandTimeout;
		}

		#region Utility Methods

		internal static string ToJson(object obj, bool prettyPrint = false)
		{
			Newtonsoft.Json.Formatting f = prettyPrint ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None;
			return JsonConvert.SerializeObject(obj, f);
		}

		/// <summary>
		/// The reader must be on StartArray and is left on EndArray, e.g. [3,4] gives {3,4} and []
		/// gives an empty array.
		/// </summary>
		internal static int[] ReadIntArray(JsonTextReader reader)
		{
			return ReadArray(reader, TokenToInt);
		}

		internal static double[] ReadDoubleArray(JsonTextReader reader)
		{
			return ReadArray(reader, TokenToDouble);
		}

		internal static string[] ReadStringArray(JsonTextReader reader)
		{
			return ReadArray(reader, TokenToString);
		}

        /// <summary>
        /// Json.NET boxes integer tokens as long, hence the double cast; floats, strings and nulls
        /// become 0.
        /// </summary>
        private static int TokenToInt(JsonTextReader reader)
		{
			if (reader.TokenType == JsonToken.Integer)
				return (int)(long)reader.Value;

			return 0;
		}

		/// <summary>
		/// Integers widen to double; any other non-float token gives 0.0.
		/// </summary>
		private static double TokenToDouble(JsonTextReader reader)
		{
			switch (reader.TokenType)
			{
				case JsonToken.Integer:
					return (long)reader.Value;
				case JsonToken.Float:
					return (double)reader.Value;
				default:
					return 0.0;
			}
		}

		/// <summary>
		/// Formattable values such as numbers and dates use the invariant culture, so 1.5 gives
		/// "1.5" under any current culture; null gives null, and other values use their own
		/// ToString.
		/// </summary>
		private static string TokenToString(JsonTextReader reader)
		{
			object o = reader.Value;
			IFormattable f = o as IFormattable;
			if (f != null)
				return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
			if (o == null)
				return null;

			return o.ToString();
		}

		/// <summary>
		/// Each Read moves to the next element, and itemConvertor converts only the current token,
		/// so the elements are expected to be single scalar tokens.
		/// </summary>
		internal static T[] ReadArray<T>(JsonTextReader reader, Func<JsonTextReader, T> itemConvertor)
		{
			if (reader.TokenType != JsonToken.StartArray)
				throw new InvalidOperationException("Token is not StartArray");
			List<T> values = new List<T>();
			while (reader.Read())
			{
				if (reader.TokenType == JsonToken.EndArray)
					break;
				values.Add(itemConvertor(reader));
			}
			return values.ToArray();
		}

		#endregion

	}
}
