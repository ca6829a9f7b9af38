/*
 * Base machinery for accessors that call HTTP services and read JSON, XML, CSV, zip, text or
 * binary replies. Each typed request method fills in a default Accept header and then funnels into
 * one core ExecuteRequest. Inside ExecuteCommandWithRetry, that core lets the subclass normalise
 * the config and build the message, sends it through SendRequest, checks the status, calls
 * OnAfterSendSuccessful and lets a reader turn the open response into the result. SendRequest
 * combines a per-request timeout, a user-abort token that Cancel reaches through a shared field,
 * and an optional HttpRequestTimeoutMonitor that can raise a prompt while the request runs. The
 * subclass's IsError and CreateException turn JSON error bodies into provider exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Access;
using TalmeVio.Logging;
using TalmeVio.Reflection;

namespace TalmeVio.Data
{
    /// <summary>
    /// Runs a timer for the life of one request. Each time the timer fires while the request is
    /// still open and ShouldPromptForCancel returns true, it raises RequestTimeout; a handler that
    /// sets Cancel makes it cancel the token source it was given and dispose itself. The base class
    /// never prompts, because ShouldPromptForCancel returns false, so a subclass must override that
    /// method for the event to fire.
    /// </summary>
    public class HttpRequestTimeoutMonitor : IDisposable
    {
        protected readonly ITalmeVioLogger _logger;
        private readonly System.Threading.Timer _timeoutTimer;
        private readonly CancellationTokenSource _cancellationTokenSource;

        private bool _disposed = false;
        /// <summary>
        /// Set by Dispose; OnTimeout reads it together with _disposed so that a tick arriving after
        /// the request has ended does nothing.
        /// </summary>
        private bool _requestCompleted = false;


        public event EventHandler<CancelEventArgs> RequestTimeout;

        public HttpRequestTimeoutMonitor(ITalmeVioLogger logger, TimeSpan timeout, TimeSpan repeat, CancellationTokenSource cancellationTokenSource) {
            _logger = logger;
            _cancellationTokenSource = cancellationTokenSource ?? throw new ArgumentNullException(nameof(cancellationTokenSource));
            // The timer fires first after timeout and then every repeat; with
            // Timeout.InfiniteTimeSpan as repeat it fires once. For example, 10 s and 5 s give
            // ticks at 10, 15 and 20 s until Dispose.
            _timeoutTimer = new System.Threading.Timer(OnTimeout, null, timeout, repeat);

            _logger.Verbose($"HttpRequestTimeoutMonitor.Timer created");
        }
        private void OnTimeout(object state) {
            _logger.Verbose($"HttpRequestTimeoutMonitor.OnTimeout");

            if (_requestCompleted || _disposed) {
                _logger.Verbose("HttpRequestTimeoutMonitor.OnTimeout exiting early _requestCompleted={_requestCompleted}, _disposed={_disposed}", _requestCompleted, _disposed);
                return;
            }

            bool shouldPrompt = ShouldPromptForCancel();
            _logger.Verbose("HttpRequestTimeoutMonitor.OnTimeout shouldPrompt={shouldPrompt}", shouldPrompt);
            if (shouldPrompt) {
                // Kick off an prompt for cancel, but before we start, if the _requestCompleted then we might not want to ask
                if (_requestCompleted || _disposed) {
                    _logger.Verbose("HttpRequestTimeoutMonitor.OnTimeout exiting late _requestCompleted={_requestCompleted}, _disposed={_disposed}", _requestCompleted, _disposed);
                    return;
                }

                var eventArgs = new CancelEventArgs();
                RequestTimeout?.Invoke(this, eventArgs);
                _logger.Verbose("HttpRequestTimeoutMonitor.OnTimeout eventArgs.Cancel={Cancel}", eventArgs.Cancel);
                // In SendRequest the source passed in is the abort source, so cancelling it makes
                // the pending send fail and SendRequest reports a QueryCancelledException.
                // Disposing the monitor stops any further prompts.
                if (eventArgs.Cancel) {
                    _cancellationTokenSource.Cancel();
                    Dispose();
                }
            }
        }
        protected virtual bool ShouldPromptForCancel() => false;

        /// <summary>
        /// Can be called more than once: the timer is disposed only on the first call, while
        /// _requestCompleted is set on every call.
        /// </summary>
        public void Dispose() {
            _logger.Verbose($"HttpRequestTimeoutMonitor.Dispose");
            _requestCompleted = true;
            if (!_disposed) {
                _timeoutTimer.Dispose();
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Per-request options read by the typed request methods here and handed to the subclass's
    /// CheckConfig and CreateRequest.
    /// </summary>
    public class RequestConfiguration
    {
        public string accept;
        public object data;
        public string dataType;
        public bool getODataMetadata;
        public Dictionary<string, string> headers;
        public Dictionary<string, string> customProperties;
        public Dictionary<string, string> query;
        /// <summary>
        /// Value in seconds; SendRequest uses 100 when it is null.
        /// </summary>
        public int? Timeout;
        public Connection connection;
        public HttpMethod method = HttpMethod.Get;
        /// <summary>
        /// One instance shared by all callers. The request methods clone it before setting Accept,
        /// but code that writes to it directly changes it for everyone.
        /// </summary>
        public static RequestConfiguration Default => _default;
        private static readonly RequestConfiguration _default = new RequestConfiguration();
        public bool auth = true;
        public bool useSession = true;

        /// <summary>
        /// Headers, custom properties and query get new dictionaries so that callers can change the
        /// copy without touching the shared default; data and connection stay shared references.
        /// Timeout is copied, so a clone keeps any timeout already set.
        /// </summary>
        public RequestConfiguration Clone()
        {
            var newConfig = new RequestConfiguration
            {
                method = method,
                accept = accept,
                data = data,
                dataType = dataType,
                auth = auth,
                useSession = useSession,
                getODataMetadata = getODataMetadata,
                connection = connection,
                Timeout = Timeout
            };

            if (headers != null)
            {
                newConfig.headers = new Dictionary<string, string>();
                foreach (var header in headers)
                {
                    newConfig.headers.Add(header.Key, header.Value);
                }
            }

            if (customProperties != null)
            {
                newConfig.customProperties = new Dictionary<string, string>();
                foreach (var header in customProperties)
                {
                    newConfig.customProperties.Add(header.Key, header.Value);
                }
            }

            if (query != null)
            {
                newConfig.query = new Dictionary<string, string>();
                foreach (var param in query)
                {
                    newConfig.query.Add(param.Key, param.Value);
                }
            }

            return newConfig;
        }
    }

    /// <summary>
    /// Subclasses supply the client, config checking, request building and error mapping; this
    /// class owns sending, timeouts, cancellation and reply parsing.
    /// </summary>
    public abstract class HttpJsonDataAccessorBase : DataAccessorBase, ILivelinessProbeAccessor
    {
        protected static HttpMethod HttpMethodPatch = new HttpMethod("PATCH");

        /// <summary>
        /// Abort source of the request that SendRequest is currently running, read by Cancel. It
        /// holds one source at a time and is set back to null when SendRequest leaves.
        /// </summary>
        private CancellationTokenSource _currentOperationCancellationTokenSource;

        protected abstract IHttpClient HttpClient { get; }

        protected HttpJsonDataAccessorBase(CultureInfo currentCulture, ITalmeVioLogger logger = null, IUserCache cache = null, IConnectionAliasCollection aliases = null) : base(currentCulture, logger, cache, aliases)
        {
        }

        public override bool CanEnforceUserIdentity => false;

        /// <summary>
        /// Splits on ';' and compares trimmed names case-insensitively, while the value is returned
        /// untrimmed. For example, "a=1; b= 2" gives " 2" for b, a name with no '=' gives "", and a
        /// missing name gives null.
        /// </summary>
        protected static string GetCookie(string cookies, string cookieName)
        {
            var cookieParts = cookies.Split(';');

            foreach (var cookie in cookieParts)
            {
                var tokens = cookie.Split(new[] { '=' }, 2);
                if (tokens[0].Trim().Equals(cookieName, StringComparison.OrdinalIgnoreCase))
                {
                    if (tokens.Length != 2)
                    {
                        return "";
                    }

                    return tokens[1];
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the whole query string from config.query, replacing any query already in uri.
        /// Values are escaped and keys are appended as given, so {x:"a b", y:"1"} gives
        /// ?x=a%20b&amp;y=1 in dictionary enumeration order.
        /// </summary>
        protected Uri AddQuery(RequestConfiguration config, Uri uri)
        {
            if (config.query == null)
            {
                return uri;
            }

            var qs = new StringBuilder();
            var sep = "";
            foreach (var query in config.query)
            {
                qs.Append(sep + query.Key + "=" + Uri.EscapeDataString(query.Value));
                sep = "&";
            }

            var b = new UriBuilder(uri) { Query = qs.ToString() };
            return b.Uri;
        }


        /// <summary>
        /// Deserialises the JSON reply into T with a new JsonSerializer; JsonRequestExec turns
        /// error replies into exceptions.
        /// </summary>
        protected T JsonRequest<T>(Connection conn, string path, RequestConfiguration config = null)
        {
            return JsonRequestExec(conn, path, config, ExecuteRequest<T>);
        }

        /// <summary>
        /// readResult receives a JsonTextReader over the reply and builds T itself instead of
        /// deserialising the whole body at once.
        /// </summary>
        protected T JsonRequestStream<T>(Connection conn, string path, Func<JsonTextReader, T> readResult, RequestConfiguration config = null)
        {
            return JsonRequestExec(conn, path, config, (con, pth, cfg) => ExecuteRequest(con, pth, cfg, readResult));
        }
        
        /// <summary>
        /// Wraps a JSON request so that error payloads become provider exceptions built by the
        /// subclass. A successful result is checked only when CanHaveErrorIn200Response is true. On
        /// HttpRequestExceptionWithDetails the error body is parsed as T and given to IsError along
        /// with the exception.
        /// </summary>
        private T JsonRequestExec<T>(Connection conn, string path, RequestConfiguration config, Func<Connection, string, RequestConfiguration, T> exec)
        {
            try
            {
                var result = exec(conn, path, config);

                // Only subclasses that return true here have successful results checked for
                // errors, and IsError then receives no exception.
                if (CanHaveErrorIn200Response && IsError(result, null))
                {
                    throw CreateAndWrapException(conn, result, null);
                }

                return result;
            }
            catch (HttpRequestExceptionWithDetails ex)
            {
                T result = default;
                try
                {
                    // A body that is not valid JSON for T leaves result at default, and IsError
                    // then sees that default value.
                    result = JsonConvert.DeserializeObject<T>(ex.Content);
                }
                catch
                {
                    // ignored
                }
                if (IsError(result, ex))
                {
                    throw CreateAndWrapException(conn, result, ex);
                }

                // If IsError does not recognise a provider error, the original HTTP exception
                // propagates with its stack trace.
                throw;
            }
        }

        protected XmlDocument XmlRequest(Connection conn, string path, RequestConfiguration config = null)
        {
            config = CheckConfig(config);
            // Each format helper sets a default Accept only when none is given. It clones first so
            // that the config returned by CheckConfig, which may be a shared one such as Default,
            // stays unchanged.
            if (config.accept == null)
            {
                config = config.Clone();
                config.accept = "application/xml";
            }
            return ExecuteRequest(conn, path, config,
                (resp) =>
                {
                    // The body is read synchronously inside the callback while the response is
                    // still undisposed.
                    using var s = resp.Content.ReadAsStreamAsync().Result;
                    using var sr = new StreamReader(s);
                    var result = new XmlDocument();
                    result.Load(sr);
                    return result;
                });
        }


        protected ZipArchive ZipRequest(Connection conn, string path, RequestConfiguration config = null)
        {
            config = CheckConfig(config);
            if (config.accept == null)
            {
                config = config.Clone();
                config.accept = "application/octet-stream";
            }

            return ExecuteRequest(conn, path, config,
                (resp) =>
                    {
                        using var s = resp.Content.ReadAsStreamAsync().Result;
                        return new ZipArchive(s, ZipArchiveMode.Read);
                    }
                );
        }

        protected void CsvRequest(Connection conn, string path, Action<CsvReader> readResult, RequestConfiguration config = null)
        {
            config = CheckConfig(config);
            if (config.accept == null)
            {
                config = config.Clone();
                config.accept = "text/csv";
            }

            var hasHeaders = true;
            var delimiter = ',';

            if (config.customProperties != null)
            {
                // HasHeaders and Delimiter are read from customProperties. Delimiter must be
                // non-empty and only its first character is used, so ";|" gives ';'.
                if (config.customProperties.TryGetValue("HasHeaders", out var valueAsString))
                {
                    hasHeaders = SchemaStringToBool(valueAsString);
                }
                if (config.customProperties.TryGetValue("Delimiter", out string delimiterAsString))
                {
                    delimiter = delimiterAsString[0];
                }
            }

            // Fields are trimmed and parsed with the invariant culture, whatever culture the
            // accessor uses.
            var csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = delimiter.ToString(),
                HasHeaderRecord = hasHeaders,
                TrimOptions = TrimOptions.Trim,
            };

            _ = ExecuteRequest(conn, path, config, (resp) =>
              {
                  using var s = resp.Content.ReadAsStreamAsync().Result;
                  using var sr = new StreamReader(s);
                  using var ccsv = new CsvReader(sr, csvConfig);
                  // Reads the first row and registers it as the header so that readResult can look
                  // up fields by name. An empty body skips this step, and readResult then sees no
                  // rows.
                  if (hasHeaders)
                  {
                      if (ccsv.Read())
                      {
                          ccsv.ReadHeader();
                      }
                  }

                  readResult(ccsv);

                  // ExecuteRequest needs a value to return; this 0 is thrown away.
                  return 0;
              });
        }

        protected string StringRequest(Connection conn, string path, RequestConfiguration config = null)
        {
            config = CheckConfig(config);
            if (config.accept == null)
            {
                config = config.Clone();
                config.accept = "text/plain";
            }

            string GetResult(HttpResponseMessage resp) => resp.Content.ReadAsStringAsync().Result;
            return ExecuteRequest(conn, path, config, GetResult);
        }

        protected byte[] BinaryRequest(Connection conn, string path, RequestConfiguration config = null)
        {
            config = CheckConfig(config);

            if (config.accept == null)
            {
                config = config.Clone();
                config.accept = "*/*";
            }

            // The whole body is buffered into one array before it is returned.
            byte[] GetResult(HttpResponseMessage resp) => resp.Content.ReadAsByteArrayAsync().Result;
            return ExecuteRequest(conn, path, config, GetResult);
        }

        /// <summary>
        /// getResult must read what it needs before it returns, because the response is disposed as
        /// soon as the callback ends.
        /// </summary>
        protected void StreamRequest(Connection conn, string path, RequestConfiguration config, Action<HttpResponseMessage> getResult)
        {
            config = CheckConfig(config);

            if (config.accept == null)
            {
                config = config.Clone();
                config.accept = "*/*";
            }

            ExecuteRequest(conn, path, config, (resp) =>
            {
                getResult(resp);
                return 0;
            });
        }

        /// <summary>
        /// The overloads form a chain: string body, then JSON into T, then JSON through a reader
        /// callback, and finally the core that takes the raw response.
        /// </summary>
        private string ExecuteRequest(Connection conn, string path, RequestConfiguration config) => ExecuteRequest(conn, path, config, resp => resp.Content.ReadAsStringAsync().Result);
        private T ExecuteRequest<T>(Connection conn, string path, RequestConfiguration config) => ExecuteRequest(conn, path, config, jsonReader => new JsonSerializer().Deserialize<T>(jsonReader));
        private T ExecuteRequest<T>(Connection conn, string path, RequestConfiguration config, Func<JsonTextReader, T> getResult) => ExecuteRequest(conn, path, config, resp => TalmeVio.Net.ReadJsonFromResponse(resp, getResult, _logger));
        /// <summary>
        /// The action given to ExecuteCommandWithRetry performs the whole round trip. CheckConfig's
        /// result is written back to the captured config, so a later run of the action starts from
        /// the checked config. Each run that reaches getResult overwrites result, so the value
        /// returned comes from the last one; if getResult never runs and no exception escapes,
        /// default(T) is returned.
        /// </summary>
        private T ExecuteRequest<T>(Connection conn, string path, RequestConfiguration config, Func<HttpResponseMessage, T> getResult)
        {
            var result = default(T);

            ExecuteCommandWithRetry(conn,
                (Action<Connection>)(c =>
                    {
                        config = CheckConfig(config);
                        using var req = CreateRequest(c, path, config);

                        var startTime = DateTimeOffset.UtcNow;
                        using var resp = SendRequest(req, config);

                        // throw a HttpRequestExceptionWithDetails on error
                        TalmeVio.Net.CheckResponse(req, resp, startTime);

                        OnAfterSendSuccessful(c, config, req, resp);

                        // getResult runs before the using declarations dispose resp and req.
                        // Readers may therefore use the content stream here but must not keep it
                        // afterwards.
                        result = getResult(resp);
                    }
                )
                );

            return result;
        }

        /// <summary>
        /// Called before every request is built; the callers use the object it returns, which may
        /// differ from the one passed in.
        /// </summary>
        protected abstract RequestConfiguration CheckConfig(RequestConfiguration config);
        protected abstract HttpRequestMessage CreateRequest(Connection conn, string path, RequestConfiguration config);
        public abstract void OnAfterSendSuccessful(Connection conn, RequestConfiguration config, HttpRequestMessage req, HttpResponseMessage resp);

        /// <summary>
        /// Sends one request synchronously under a linked token that trips either on a user abort
        /// or after config.Timeout seconds, or 100 s when that is null, so a value of 30 gives a 30
        /// s limit. A liveliness monitor can optionally watch the request.
        /// </summary>
        protected HttpResponseMessage SendRequest(HttpRequestMessage req, RequestConfiguration config) {
            HttpRequestTimeoutMonitor timeoutMonitor = null;
            try {
                // timespan can handle int.MaxValue seconds
                var timespan = TimeSpan.FromSeconds(config.Timeout ?? 100);

                using var abortCancellationTokenSource = new CancellationTokenSource();
                using var timeoutTokenSource = new CancellationTokenSource(timespan);

                // Either source can cancel the send; the catch filters below tell which one did.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(abortCancellationTokenSource.Token, timeoutTokenSource.Token);

                // The monitor gets the abort source, so a prompt answered with Cancel counts as a
                // user cancellation rather than a timeout.
                timeoutMonitor = CheckAndCreateTimeoutMonitor(req, config, abortCancellationTokenSource);
                using var monitor = timeoutMonitor;

                using var timer = _logger.InformationTimer("Sending {method} request to {url}", req.Method, TalmeVio.Net.SanitizeUriForLogs(req.RequestUri)).WithTarget(req.RequestUri).WithName(req.Method.Method + " " + req.RequestUri.Host);

                if (timeoutMonitor != null) {
                    timeoutMonitor.RequestTimeout += LivelinessMonitor_RequestTimeout;
                }
                // Published so that Cancel, called from another thread, can abort this send; the
                // finally block clears it.
                _currentOperationCancellationTokenSource = abortCancellationTokenSource;

                // The filters are checked in order, so a user abort takes precedence over a
                // timeout that trips at about the same moment. Any other failure goes to
                // WrapAndThrowResponseException.
                try {
                    return SendRequestAsync(req, config, cts).Result;
                }
                catch (Exception e) when (abortCancellationTokenSource.IsCancellationRequested) {
                    throw new QueryCancelledException("Query cancelled by the user.", e);
                }
                catch (Exception e) when (timeoutTokenSource.IsCancellationRequested) {
                    throw new TimeoutException($"Request to {req.RequestUri} timed out after {timespan.TotalSeconds} seconds.", e);
                }
                catch (Exception e) {
                    TalmeVio.Net.WrapAndThrowResponseException(e);
                    throw; // should never get here, as the line above should always throw an exception
                }
            }
            finally {
                // The using declarations in the try block have already disposed the monitor and
                // the token sources by the time this runs. Removing the handler drops the
                // monitor's reference to this accessor.
                if (timeoutMonitor != null) {
                    timeoutMonitor.RequestTimeout -= LivelinessMonitor_RequestTimeout;
                }
                _currentOperationCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Passes the monitor's CancelEventArgs on to OnPromptForCancel; setting Cancel there
        /// aborts the request.
        /// </summary>
        private void LivelinessMonitor_RequestTimeout(object sender, CancelEventArgs e)
        {
            OnPromptForCancel(sender, e);
        }


        public bool UseLivelinessProbes { get; set; } = false; // Determines whether the Accessor should create an HttpRequestTimeoutMonitor when RequestHasLivelinessProbe returns true

        /// <summary>
        /// Returns false here, so no monitor is created unless a subclass overrides this method and
        /// UseLivelinessProbes is true.
        /// </summary>
        protected virtual bool RequestHasLivelinessProbe(HttpRequestMessage req, RequestConfiguration config) => false;

        /// <summary>
        /// The first prompt comes after 10 s. Because the default repeat is infinite, there is one
        /// prompt per request unless a subclass overrides these values.
        /// </summary>
        protected virtual TimeSpan GetLivelinessTimeout() => TimeSpan.FromSeconds(10);
            
        protected virtual TimeSpan GetLivelinessRepeat() => Timeout.InfiniteTimeSpan;

        private HttpRequestTimeoutMonitor CheckAndCreateTimeoutMonitor(HttpRequestMessage req, RequestConfiguration config, CancellationTokenSource cts) {
            if (!UseLivelinessProbes || !RequestHasLivelinessProbe(req, config)) {
                return null;
            }

            return CreateTimeoutMonitor(req, config, cts);
        }

        /// <summary>
        /// A subclass can return a monitor type that overrides ShouldPromptForCancel.
        /// </summary>
        protected virtual HttpRequestTimeoutMonitor CreateTimeoutMonitor(HttpRequestMessage req, RequestConfiguration config, CancellationTokenSource cts) => new(_logger, GetLivelinessTimeout(), GetLivelinessRepeat(), cts);

        /// <summary>
        /// With ResponseHeadersRead the task completes once the headers arrive and leaves the body
        /// to be streamed, so the response must stay undisposed until its content is read. When cts
        /// is null, no cancellation token is passed.
        /// </summary>
        protected Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage req, RequestConfiguration config, CancellationTokenSource cts = null)
        {
            req.RequestUri.SanitizeUri();

            AddLoggingHeaders(config, req);

            _logger.Verbose("Sending {method} request to {url}", req.Method, TalmeVio.Net.SanitizeUriForLogs(req.RequestUri));

            _logger.Information("Trace info: TraceId={TraceId:l}, SpanId={SpanId:l}");

            return cts == null ? 
                    HttpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead)
                    : HttpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        }

        /// <summary>
        /// Adds tracing headers only where the request has none yet. Any exception is written to
        /// Trace and swallowed, so header problems never stop the send.
        /// </summary>
        protected virtual void AddLoggingHeaders(RequestConfiguration config, HttpRequestMessage req)
        {
            try
            {
                AddLogHeaderIfMissing(req, "X-Client-Session-Id", "Client-Session-Id");
                AddLogHeaderIfMissing(req, "X-Client-Request-Id", "Client-Request-Id");

                if (!req.Headers.Contains("X-Tracepath"))
                    req.Headers.Add("X-Tracepath", "DorriliaXL");

                if (!req.Headers.Contains("X-Client-Version"))
                    req.Headers.Add("X-Client-Version", Assembly.GetVersion().ToString());
            }
            catch (Exception e)
            {
                Trace.Write("Error in AddLoggingHeaders: " + e.Message);
            }
        }

        /// <summary>
        /// Copies a property pushed on the logger into the header only when that property is a
        /// string; a property of another type, or no property, adds nothing.
        /// </summary>
        protected void AddLogHeaderIfMissing(HttpRequestMessage req, string headerName, string loggerName)
        {
            if (!req.Headers.Contains(headerName))
            {
                if (_logger.GetPushedProperty(loggerName) is string property)
                {
                    var seshId = property.SanitizeHeaderValue();
                    req.Headers.Add(headerName, seshId);
                }
            }
        }

        /// <summary>
        /// Makes a single attempt with no retry wrapper, no config.Timeout limit, no monitor and no
        /// abort source, so Cancel does not reach this path.
        /// </summary>
        protected async Task SendRequestAsync(Connection conn, string path, RequestConfiguration config = null)
        {
            config = CheckConfig(config);
            using var req = CreateRequest(conn, path, config);

            var startTime = DateTimeOffset.UtcNow;

            using var resp = await SendRequestAsync(req, config);
            TalmeVio.Net.CheckResponse(req, resp, startTime);

            OnAfterSendSuccessful(conn, config, req, resp);
        }

        /// <summary>
        /// Only HTTP 401 is mapped, to a fixed code; any other exception gives 0 and false.
        /// </summary>
        protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
        {
            if (ex is HttpRequestExceptionWithDetails httpEx)
            {
                if (httpEx.StatusCode == HttpStatusCode.Unauthorized)
                {
                    errorCode = unchecked((int)0x7700FF01);
                    return true;
                }
            }

            errorCode = 0;
            return false;
        }

        /// <summary>
        /// Same round trip as the core ExecuteRequest, for requests whose reply body is not read.
        /// </summary>
        protected void SendRequest(Connection conn, string path, RequestConfiguration config = null)
        {
            ExecuteCommandWithRetry(conn,
                (Action<Connection>)(c =>
                    {
                        config = CheckConfig(config);
                        using var req = CreateRequest(c, path, config);
                        var startTime = DateTimeOffset.UtcNow;
                        using var resp = SendRequest(req, config);

                        // This may be called any number of times as we had a retry mechanism
                        // ReSharper disable once AccessToDisposedClosure
                        TalmeVio.Net.CheckResponse(req, resp, startTime);

                        OnAfterSendSuccessful(c, config, req, resp);
                    }
                )
            );
        }

        /// <summary>
        /// SendRequest disposes the abort source at the end of its try block, before finally clears
        /// the field. A Cancel in that gap therefore hits a disposed source, which is why
        /// ObjectDisposedException is ignored. base.Cancel runs in every case.
        /// </summary>
        public override void Cancel()
        {
            try
            {
                _currentOperationCancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Ignore
            }

            base.Cancel();
        }

        protected void ConfigureStandardRequestHeaders(HttpRequestMessage request) { }
        /// <summary>
        /// Writes conn.CommandTimeout into the given config, so that config must not be a shared
        /// instance such as Default.
        /// </summary>
        public void ConfigureCommandRequest(RequestConfiguration config, Connection conn) => config.Timeout = conn.CommandTimeout;


        protected abstract bool IsError(object errorObj, HttpRequestExceptionWithDetails ex);

        /// <summary>
        /// False by default, so JsonRequestExec checks successful replies only when a subclass opts
        /// in.
        /// </summary>
        protected virtual bool CanHaveErrorIn200Response => false;

        protected abstract Exception CreateException(object errorObj, HttpRequestExceptionWithDetails ex);

        /// <summary>
        /// The subclass builds the specific exception, which is then wrapped with the provider name
        /// for this connection and LangID.
        /// </summary>
        private Exception CreateAndWrapException(Connection conn, object errorObj, HttpRequestExceptionWithDetails ex)
        {
            var dataEx = CreateException(errorObj, ex);
            var wrappedEx = DataProviderException.Create(GetDataProviderName(conn), dataEx, LangID);
            return wrappedEx;
        }

        protected static string CombineUrls(string url, string path)
        {
            if (!url.EndsWith("/"))
            {
                url = url + "/";
            }

            return url + path;
        }

        /// <summary>
        /// The reader must sit on a StartArray, StartObject or StartConstructor token, or this
        /// throws InvalidOperationException. Only tokens of the same kind are counted, because
        /// nested containers of other kinds close in balance. For "[[1],2]" starting at the outer
        /// '[', the inner '[' raises depth to 1 and the inner ']' lowers it to 0; the outer ']'
        /// then stops the loop with the reader left on it.
        /// </summary>
        public static void Skip(JsonTextReader reader)
        {
            var start = reader.TokenType;
            var end = start == JsonToken.StartArray ? JsonToken.EndArray : start == JsonToken.StartObject ? JsonToken.EndObject : start == JsonToken.StartConstructor ? JsonToken.EndConstructor : throw new InvalidOperationException();
            var depth = 0;

            while (reader.Read())
            {
                if (reader.TokenType == end)
                {
                    if (depth == 0)
                    {
                        break;
                    }

                    depth--;
                }
                else if (reader.TokenType == start)
                {
                    depth++;
                }
            }
        }



        /// <summary>
        /// The reader must be on StartArray. The converter is called positioned on each item's
        /// first token and must leave the reader on that item's last token, for example by calling
        /// Skip on a nested container. "[]" gives an empty array.
        /// </summary>
        protected internal static T[] ReadArray<T>(JsonTextReader reader, Func<JsonTextReader, T> itemConvertor)
        {
            if (reader.TokenType != JsonToken.StartArray)
            {
                throw new InvalidOperationException("Token is not StartArray");
            }
            var result = new List<T>();

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                result.Add(itemConvertor(reader));
            }

            return result.ToArray();
        }

        internal static int[] ReadIntArray(JsonTextReader reader) => ReadArray(reader, TokenToInt);
        internal double[] ReadDoubleArray(JsonTextReader reader) => ReadArray(reader, TokenToDouble);
        internal string[] ReadStringArray(JsonTextReader reader) => ReadArray(reader, TokenToString);

        /// <summary>
        /// Only integer tokens are converted; floats, strings and nulls give 0, so 3.5 yields 0.
        /// </summary>
        private static int TokenToInt(JsonTextReader reader) => reader.TokenType == JsonToken.Integer ? (int)(long)reader.Value : 0;
        private static double TokenToDouble(JsonTextReader reader)
        {

            // Integer tokens arrive as long and are widened to double; any other non-float token
            // gives 0.
            switch (reader.TokenType)
            {
                case JsonToken.Integer:
                    return (long)reader.Value;
                case JsonToken.Float:
                    return (double)reader.Value;
                default:
                    return 0;
            }
        }
        private static string TokenToString(JsonTextReader reader)
        {
            var value = reader.Value;
            // Formatting with the invariant culture gives "1.5" instead of "1,5" whatever the
            // thread culture is. A null token value gives null.
            if (value is IFormattable formattable)
            {
                // Handle DateTimex types, where we don't want constructors etc to make their way in
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value?.ToString();
        }

        /// <summary>
        /// Indented output only when prettyPrint is true; otherwise the JSON is written on one
        /// line.
        /// </summary>
        protected static string ToJson(object obj, bool prettyPrint = false)
        {
            var formatting = prettyPrint ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None;
            return JsonConvert.SerializeObject(obj, formatting);
        }
    }
}
