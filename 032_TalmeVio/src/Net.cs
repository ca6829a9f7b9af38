namespace TalmeVio
{

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalmeVio;
using TalmeVio.IO;
using TalmeVio.Logging;
using TalmeVio.Reflection;
using Assembly = TalmeVio.Reflection.Assembly;

/// <summary>
/// Helpers and extensions for sending HTTP requests.
/// </summary>
public static class Net
{
    // Creating these options here is safe, because they are never changed.
    // https://github.com/dotnet/corefx/issues/5928#issuecomment-220610612
    static readonly Lazy<HttpClient> _httpClient = new Lazy<HttpClient>(() => CreateHttpClient(true, false), LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Each client is built once, even when first requested from several threads at once, and is
    /// then shared so connections are reused across requests.
    /// </summary>
    static readonly Lazy<HttpClient> _httpClientWithoutTimeout = new Lazy<HttpClient>(() => CreateHttpClient(true, true), LazyThreadSafetyMode.ExecutionAndPublication);
    static readonly Lazy<HttpClient> _httpClientIgnoreSslErrors = new Lazy<HttpClient>(() => CreateHttpClient(false, false), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// <see cref="SecurityProtocolType.Tls13"/> is not supported on .NET Framework earlier than 4.8.
    /// </summary>
    private const SecurityProtocolType Tls13 = (SecurityProtocolType)12288;
    /// <summary>
    /// Used when the EnabledSecurityProtocols setting is absent or empty, and when parsing it
    /// fails.
    /// </summary>
    public static SecurityProtocolType DefaultSecurityProtocols = SecurityProtocolType.Tls12 | Tls13;
    public static void ConfigureTls()
    {
        string securityProtocolList = ConfigurationManager.AppSettings["EnabledSecurityProtocols"];
        if (securityProtocolList.IsNullOrEmpty())
        {
            // There's odd behaviour in .Net with this not being set but it actually using the default set. Here we set it 
            // to make sure we get the defaults.
            ServicePointManager.SecurityProtocol = DefaultSecurityProtocols;
            return;
        }

        try
        {
            // SystemDefault is zero, so only the listed protocols end up set; "Tls12,Tls11"
            // enables exactly those two.
            SecurityProtocolType protocols = SecurityProtocolType.SystemDefault;

            foreach (string protocol in securityProtocolList.Split(','))
            {
                // Entries may be numbers or enum names. NumberStyles.Integer allows spaces around
                // a number, so such an entry still parses.
                if (int.TryParse(protocol, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intProtocol))
                {
                    protocols = protocols | (SecurityProtocolType)intProtocol;
                }
                else
                {
                    protocols = protocols | Enum.ParseEnum<SecurityProtocolType>(protocol);
                }
            }

            ServicePointManager.SecurityProtocol = protocols;
        }
        catch (Exception ex)
        {
            // Any failure in the loop discards the whole list, not just the bad entry, and falls
            // back to the defaults.
            ServiceProvider.Current.GetInstance<TalmeVioLogger>().Error(ex, "Error in ConfigureTls");
            ServicePointManager.SecurityProtocol = DefaultSecurityProtocols;
        }
    }

    /// <summary>
    /// Sets <see cref="SecurityProtocolType"/> values to be used for new connections
    /// </summary>
    /// <param name="enabledProtocols"></param>
    public static void ConfigureTls(SecurityProtocolType enabledProtocols) =>
        ServicePointManager.SecurityProtocol = enabledProtocols;

    /// <summary>
    /// Sets <see cref="ServicePointManager.DefaultConnectionLimit"/> to specified value
    /// if a value is passed in
    /// </summary>
    /// <param name="maxConnCount"></param>
    public static void ConfigureMaxConnections(int? maxConnCount)
    {
        // Null keeps the current limit. The value applies to service points created afterwards,
        // not to ones already in use.
        if (maxConnCount != null)
        {
            ServicePointManager.DefaultConnectionLimit = (int)maxConnCount;
        }
    }

    /// <summary>
    /// Creates a new http client, optionally without a timeout. Server certificates are validated by the platform.
    /// </summary>
    /// <returns></returns>
    static HttpClient CreateHttpClient(bool checkSslErrors, bool infiniteTimeout)
    {
        var httpClientHandler = new HttpClientHandler();

        // Off so the shared client never carries cookies from one caller's responses into another
        // caller's requests.
        httpClientHandler.UseCookies = false;

        // Lets the handler answer authentication challenges with the current user's default
        // credentials.
        httpClientHandler.UseDefaultCredentials = true;

        // This is the default, but make it explicit
        httpClientHandler.AllowAutoRedirect = true;

        // If I don't add compression, it doesn't negotiate it, so if it got changed, I'd not be able to deal with it!
        httpClientHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

        // The trace handler runs first on every send, then passes the request on to the platform
        // handler.
        var traceContextHandler = new TraceContextHandler() { InnerHandler = httpClientHandler };

        var client = new HttpClient(traceContextHandler);

        if (infiniteTimeout)
        {
            // Otherwise the HttpClient default of 100 seconds applies.
            client.Timeout = Timeout.InfiniteTimeSpan;
        }

        return client;
    }

    /// <summary>
    /// Only the wrapper is new on each call; the HttpClient inside is the shared instance.
    /// </summary>
    public static IHttpClient GetIHttpClient(bool checkSslErrors = true, bool infiniteTimeout = false) =>
        new HttpClientWrapper(GetHttpClient(checkSslErrors, infiniteTimeout));

    /// <summary>
    /// Gets an instance of an HttpClient that can be used for any common web request.
    /// </summary>
    /// <remarks>
    /// DO NOT WRAP THIS IN A USING STATEMENT.
    /// Doing so defeats the point of it being here, as disposing doesn't remove the object, and
    /// it's no longer useable afterwards. Every client follows redirects and leaves its connections
    /// to the framework's pooling, so redirect and backgroundConnectionManagement ask for what is
    /// already so.
    /// </remarks>
    /// <returns></returns>
    public static HttpClient GetHttpClient(bool checkSslErrors = true, bool infiniteTimeout = false, bool redirect = true, bool backgroundConnectionManagement = true)
    {
        // The returned client is shared by all callers. Changing its Timeout or default headers
        // affects every other user.
        if (checkSslErrors)
        {
            if (infiniteTimeout)
            {
                return _httpClientWithoutTimeout.Value;
            }
            return _httpClient.Value;
        }
        return _httpClientIgnoreSslErrors.Value;
    }

    /// <summary>
    /// <c>HttpClient</c> doesn't allow you to (easily) set the User-Agent for a particular request. Add it
    /// on every request.
    /// </summary>
    public static void AddUserAgent(this HttpRequestMessage request) =>
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("DorriliaXL", Assembly.GetVersion().ToString()));

    /// <summary>
    /// <see cref="HttpWebRequest.GetResponseAsync"/> doesn't support cancellation tokens. Add it here.
    /// </summary>
    public static async Task<HttpWebResponse> GetResponseAsync(this HttpWebRequest request, CancellationToken ct)
    {
        // The callback is not marshalled to a captured context, so Abort still runs while that
        // thread is blocked. Disposing the registration afterwards stops a later cancel from
        // aborting a finished request.
        using (ct.Register(() => request.Abort(), useSynchronizationContext: false))
        {
            try
            {
                return (HttpWebResponse)await request.GetResponseAsync();
            }
            catch (WebException webException)
            {
                // If the CancellationToken was cancelled too, this is actually how the HttpWebRequest tells us we were cancelled.
                if (ct.IsCancellationRequested) 
                {
                    // Abort surfaces as a WebException. It is reported as a cancellation only when
                    // the token was cancelled.
                    throw new TaskCanceledException(webException.Message, webException);
                }
                
                // Other web errors are rethrown with their original stack trace.
                throw;
            }
        }
    }

    public static void CheckResponse(HttpRequestMessage req, HttpResponseMessage resp, DateTimeOffset startTime)
    {
        // Successful responses return without reading the body.
        if (resp.IsSuccessStatusCode)
        {
            return;
        }

        // Fast 400 failure logging (< 20ms)
        var statusCode = resp.StatusCode;
        var elapsedTime = DateTimeOffset.UtcNow - startTime;
        // A 400 returned within 20ms is logged with header names, masked sensitive values and the
        // total header size. Slower 400s are not logged here.
        if (statusCode == HttpStatusCode.BadRequest && elapsedTime.TotalMilliseconds < 20)
        {
            var log = ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
            // Sensitive headers appear only as their length, for example "Authorization=*(27)".
            var headersText = string.Join("; ", req.Headers.Select(h => h.Key + "=" + FormatHeaderValues(h)));
            var headersSizeBytes = Encoding.UTF8.GetByteCount(headersText);
            
            log.Error(
                "400 Bad Request fast failure ({ElapsedMs}ms): URL={Url}, Method={Method}, Headers={Headers}, HeadersSize={HeadersSizeBytes}, ContentLength={ContentLength}, ContentType={ContentType}, HasAuth={HasAuth}",
                elapsedTime.TotalMilliseconds,
                SanitizeUriForLogs(req.RequestUri),
                req.Method,
                headersText,
                headersSizeBytes,
                req.Content?.Headers?.ContentLength,
                req.Content?.Headers?.ContentType?.ToString(),
                req.Headers.Authorization != null ? "Yes" : "No");
        }

        // The default exception thrown from HttpResponseMessage.EnsureSuccessStatusCode() contains none of the
        // extra info in the response, so we want to pull that out here.
        var msg = $"{resp.ReasonPhrase} ({(int)statusCode}) from {req.RequestUri} ({req.Method})";

        string content;
        try
        {
            // The body is read before EnsureSuccessStatusCode, which disposes the content on
            // failure. If the read fails, its message goes into content, so an exception is still
            // thrown.
            content = resp.Content.ReadAsStringAsync().Result;
        }
        catch (Exception ex)
        {
            content = ex.Message;
        }

        // Try to extract the Dorrilia-provided error message from the response
        var dorriliaMessage = ExtractErrorMessage(content);
        if (!dorriliaMessage.IsNullOrEmpty())
        {
            // The extracted message goes first, above the status line, e.g. "Token expired"
            // followed by "Bad Request (400) from ...".
            msg = dorriliaMessage + Environment.NewLine + msg;
        }

        try
        {
            // This never succeeds, since success returned earlier. It is called only to obtain the
            // standard exception as the inner one.
            resp.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException ex)
        {
            throw new HttpRequestExceptionWithDetails(statusCode, content, msg, ex);
        }
    }

    /// <summary>
    /// Extracts an error message from a web API response, looking for "error_description", "message", and similar fields in JSON content.
    /// Avoids returning large HTML bodies or stack traces.
    /// </summary>
    public static string ExtractErrorMessage(string responseContent)
    {
        try
        {
            if (responseContent.IsNullOrEmpty())
            {
                return null;
            }

            var trimmed = responseContent.Trim();

            // Markup is rejected before the JSON check, so an HTML page is never returned or
            // truncated.
            if (trimmed.Length == 0 || LooksLikeMarkup(trimmed))
            {
                return null;
            }

            // JSON results are truncated, while plain text over the limit is dropped entirely.
            if (trimmed[0] == '{' || trimmed[0] == '[')
            {
                return TruncateErrorMessage(ExtractErrorMessageFromJson(trimmed));
            }

            if (trimmed.Length > MaxErrorMessageLength || LooksLikeStackTrace(trimmed))
            {
                return null;
            }

            return trimmed;
        }
        catch
        {
            // Swallow errors in ExtractErrorMessage to ensure we fail gracefully without exposing server details in logs
            return null;
        }
    }

    // Field names that Dorrilia and identity providers use, checked in order.
    // error_description is listed first as it's typically the most specific.
    private static readonly string[] ErrorMessageFieldNames = new[]
    {
        "error_description",
        "failureMessageDetails",
        "errorMessage",
        "statusMessage",
        "message",
        "detail",
        "error",
        "title"
    };

    /// <summary>
    /// Maximum JSON nesting depth to search for error messages. 
    /// This prevents expensive recursive descent into deeply nested structures.
    /// </summary>
    private const int MaxErrorMessageJsonDepth = 5;
    
    /// <summary>
    /// Maximum length for error message responses to ensure logs don't become overly large.
    /// </summary>
    public const int MaxErrorMessageLength = 500;

    private static string ExtractErrorMessageFromJson(string content)
    {
        try
        {
            return FindErrorMessageValue(JToken.Parse(content));
        }
        catch (JsonException)
        {
            // Malformed JSON: no message can be extracted
            return null;
        }
    }

    private static string FindErrorMessageValue(JToken token, int depth = 0)
    {
        // The root is depth 0. Tokens nested more than five levels below it return null.
        if (depth > MaxErrorMessageJsonDepth)
        {
            return null;
        }

        switch (token)
        {
            case JObject obj:
                // Check specific well-known fields first
                foreach (var fieldName in ErrorMessageFieldNames)
                {
                    // Fields are tried in list order, ignoring case. For
                    // {"error":"invalid_grant","error_description":"Token expired"} the result is
                    // "Token expired".
                    var value = obj.GetValue(fieldName, StringComparison.OrdinalIgnoreCase);
                    // Non-string values are skipped, so an "error" object is searched later as a
                    // nested object. Whitespace-only text is skipped too.
                    if (value is { Type: JTokenType.String })
                    {
                        var text = value.Value<string>()?.Trim();
                        if (!text.IsNullOrEmpty())
                        {
                            return text;
                        }
                    }
                }

                // Search nested objects and arrays
                foreach (var prop in obj.Properties())
                {
                    // Named fields at this level win over anything nested. Nested values are then
                    // searched in property order, and the first match wins.
                    if (prop.Value is JObject or JArray)
                    {
                        var result = FindErrorMessageValue(prop.Value, depth + 1);
                        if (!result.IsNullOrEmpty())
                        {
                            return result;
                        }
                    }
                }
                break;

            case JArray arr:
                foreach (var item in arr)
                {
                    // Items are searched in order and the first non-empty match wins. Primitive
                    // items yield null.
                    var result = FindErrorMessageValue(item, depth + 1);
                    if (!result.IsNullOrEmpty())
                    {
                        return result;
                    }
                }
                break;
        }

        return null;
    }

    /// <summary>
    /// A leading '&lt;', or "&lt;html" anywhere in any case, counts as markup.
    /// </summary>
    private static bool LooksLikeMarkup(string content) =>
        content[0] == '<' || content.Contains("<html", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "   at " with three leading spaces matches .NET stack frame lines.
    /// </summary>
    private static bool LooksLikeStackTrace(string content) =>
        content.Contains("   at ", StringComparison.Ordinal) ||
        content.Contains("Exception:", StringComparison.Ordinal);

    private static string TruncateErrorMessage(string text)
    {
        if (text.IsNullOrEmpty())
        {
            return null;
        }

        // For example, 600 characters become the first 500, with trailing whitespace trimmed, plus
        // "...", so at most 503.
        if (text.Length > MaxErrorMessageLength)
        {
            return text.Substring(0, MaxErrorMessageLength).TrimEnd() + "...";
        }

        return text;
    }



    /// <summary>
    /// If the exception is a cancellation, we want to throw a TaskCanceledException because that's the
    /// exception that certain error handling looks out for
    /// </summary>
    /// <param name="ex"></param>
    /// <exception cref="TaskCanceledException"></exception>
    public static void WrapAndThrowResponseException(Exception ex)
    {
        // Returns normally when no TaskCanceledException is found, so callers must still rethrow
        // ex themselves.
        if (ex.FindException<TaskCanceledException>() != null)
        {
            throw new TaskCanceledException("Request cancelled, it may have timed out.", ex);
        }
    }

    /// <summary>
    /// Gets <paramref name="url"/> with the <paramref name="client"/>, ensures the response is successful (throws otherwise)
    /// and returns its content as a string.
    /// </summary>
    public static async Task<string> GetStringAsync(this IHttpClient client, string url)
    {
        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
        using (var response = await client.SendAsync(request).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends the request using the <paramref name="client"/>, ensures the response is successful (throws otherwise),
    /// and attempts to deserialize the returned content into an instance of <typeparamref name="T"/>
    /// </summary>
    public static T? SendAndReturnFromJson<T>(this HttpClient client, HttpRequestMessage request, SendRequestOptions? options = null, ITalmeVioLogger? logger = null) =>
        SendAndReturnFromJson<T>(new HttpClientWrapper(client), request, options, logger);

    /// <summary>
    /// Sends the request using the <paramref name="client"/>, ensures the response is successful (throws otherwise),
    /// and attempts to deserialize the returned content into an instance of <typeparamref name="T"/>
    /// </summary>
    public static T? SendAndReturnFromJson<T>(this IHttpClient client, HttpRequestMessage request, SendRequestOptions? options = null, ITalmeVioLogger? logger = null)
    {
        logger = logger ?? ServiceProvider.Current.GetInstance<TalmeVioLogger>();

        logger.Verbose("Sending {method} request to {url}", request.Method, SanitizeUriForLogs(request.RequestUri));

        // Linked so that both the caller's token and the optional timeout cancel the send.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(options?.CancellationToken ?? CancellationToken.None);
        using (cts)
        {
            if (options is { })
            {
                if (options.Timeout.HasValue)
                {
                    // Timeout is in seconds, so 30 cancels after 30 seconds. HttpClient.Timeout
                    // still applies as well, and whichever comes first wins.
                    cts.CancelAfter(TimeSpan.FromSeconds(options.Timeout.Value));
                }
            }
            var startTime = DateTimeOffset.UtcNow;
            
            // RequestUri must be absolute, because Host is read for the timer name. The response
            // is disposed before the timer, so the timing covers deserialization. Blocking on
            // Result wraps a cancellation in an AggregateException.
            using (logger.InformationTimer("Sending {method} request to {url}", request.Method, SanitizeUriForLogs(request.RequestUri)).WithTarget(request.RequestUri).WithName($"{request.Method.Method} {request.RequestUri.Host}"))
            using (var resp = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).Result)
            {
                CheckResponse(request, resp, startTime);

                // With ResponseHeadersRead the body is streamed here, so the response must stay
                // undisposed until deserialization finishes.
                return DeserializeJsonFromResponse<T>(resp, logger);
            }
        }   
    }

    public sealed class TraceContextHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync (
            HttpRequestMessage request, CancellationToken cancellationToken )
        {
            // Only W3C-format activities are propagated; other formats send no trace headers.
            Activity current = Activity.Current;
            if (current is not null && current.IdFormat == ActivityIdFormat.W3C)
            {
                // Removing first replaces any value already on the request, e.g. when a message is
                // sent again, instead of adding a second header.
                request.Headers.Remove("traceparent");
                request.Headers.TryAddWithoutValidation("traceparent", current.Id);

                // An existing tracestate header is left in place when the activity has none.
                if (!string.IsNullOrEmpty(current.TraceStateString))
                {
                    request.Headers.Remove("tracestate");
                    request.Headers.TryAddWithoutValidation("tracestate", current.TraceStateString);
                }
            }

            return base.SendAsync(request, cancellationToken);
        }
    }


    /// <summary>
    /// Deserializes JSON content from an HttpResponseMessage into an instance of <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">The requested deserialized type of the result.</typeparam>
    /// <param name="resp"></param>
    /// <param name="logger">An optional logger to use for exception reporting.</param>
    /// <returns></returns>
    public static T? DeserializeJsonFromResponse<T>(this HttpResponseMessage resp, ITalmeVioLogger? logger = null) =>
        ReadJsonFromResponse(resp, jsonReader => new JsonSerializer().Deserialize<T>(jsonReader), logger);

    /// <summary>
    /// Deserializes JSON content from an HttpResponseMessage using the supplied function to read the content.
    /// If an error occurs during deserialization, the error message is captured and logged.
    /// </summary>
    /// <typeparam name="T">The requested deserialized type of the result.</typeparam>
    /// <param name="resp"></param>
    /// <param name="readResult">A function to read the result from the JSON reader. This must not close the <see cref="JsonReader"/>.</param>
    /// <param name="logger">An optional logger to use for exception reporting.</param>
    /// <returns></returns>
    public static T? ReadJsonFromResponse<T>(this HttpResponseMessage resp, Func<JsonTextReader, T> readResult, ITalmeVioLogger? logger = null)
    {
        // Disposal runs inner to outer: JSON reader, capture, stream reader, then the response
        // stream.
        using (var respStream = resp.Content.ReadAsStreamAsync().Result)
        using (var sr = new StreamReader(respStream))
        using (var captureStream = new CapturingTextReader(sr, MaxLoggedContentChars))
        using (var jsonReader = new JsonTextReader(captureStream))
        {
            try
            {
                return readResult(jsonReader);
            }
            catch (JsonException ex)
            {
                // Only JSON errors are logged here; other exceptions propagate without this entry.
                // The log is written before the rethrow, while the reader still holds the failure
                // position.
                LogInvalidJsonResponse(resp, jsonReader, captureStream, ex, logger);
                throw;
            }
        }
    }

    public const int MaxLoggedContentChars = 500;

    static void LogInvalidJsonResponse(HttpResponseMessage resp, JsonTextReader jsonReader, CapturingTextReader capture, JsonException ex, ITalmeVioLogger? logger)
    {
        try
        {
            // A logging failure never replaces the original JsonException; it falls back to Trace.
            logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();

            // The content shown is only what the capturing reader kept, capped by
            // MaxLoggedContentChars when it was created.
            logger.Error(
                ex,
                "Response from {url} was not valid JSON. Status {statusCode}, Content-Type {contentType}, failed at line {lineNumber} position {linePosition}. First {charCount} characters of the content were {content}",
                SanitizeUriForLogs(resp.RequestMessage?.RequestUri),
                (int)resp.StatusCode,
                resp.Content?.Headers?.ContentType?.ToString(),
                jsonReader.LineNumber,
                jsonReader.LinePosition,
                capture.CapturedLength,
                capture.Captured);
        }
        catch (Exception loggingEx)
        {
            Trace.Write($"Error in LogInvalidJsonResponse: {loggingEx.Message}");
        }
    }

    /// <summary>
    /// Check if a server uri is an Dorrilia host.
    /// </summary>
    /// <param name="serverUri"></param>
    /// <returns></returns>
    public static bool IsDorriliaHost(string serverUri) => IsDorriliaHost(new Uri(serverUri));

    /// <summary>
    /// Check if a server uri is an Dorrilia host.
    /// </summary>
    /// <param name="serverUri"></param>
    /// <returns></returns>
    public static bool IsDorriliaHost(this Uri serverUri) => serverUri.Host.EndsWith(".dorrilia.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Convert a server uri to the TalmeVio endpoint.
    /// </summary>
    /// <param name="serverUri"></param>
    /// <returns></returns>
    public static Uri ToDorriliaTalmeVioEndpoint(this Uri serverUri)
    {
        // Only subdomains match, because the suffix includes the leading dot. The bare domain
        // fails and throws here.
        if (!serverUri.IsDorriliaHost())
        {
            throw new ArgumentException(nameof(serverUri));
        }

        // Keeps the scheme, any user info, the host and the port. Path, query and fragment become
        // the single segment xlwebportal.
        return new UriBuilder(serverUri.GetLeftPart(UriPartial.Authority))
        {
            Path = "xlwebportal"
        }.Uri;
    }

    /// <summary>
    /// updates the query parameters for a given <see cref="Uri"/>
    /// </summary>
    /// <param name="uri">uri to modify</param>
    /// <param name="updateQuery">function which allows the caller to modify the querystring parameters as required</param>
    /// <returns></returns>
    public static Uri UpdateQuery(this Uri uri, Action<NameValueCollection> updateQuery) 
    {
        // Values are decoded here and re-encoded by the collection's ToString.
        var query = HttpUtility.ParseQueryString(uri.Query);
        updateQuery(query);

        // GetLeftPart(Path) drops the fragment, so it is not carried into the result.
        var leftPart = uri.GetLeftPart(UriPartial.Path);
        // An empty collection produces no trailing "?".
        return new Uri(query.Count > 0 
            ? $"{leftPart}?{query}"
            : leftPart);
    }

    /// <summary>
    /// Sanitizes a value before it is set as an HTTP header (anti header-injection).
    /// Removes any CR/LF or control characters that could be used for header splitting or response tampering.
    /// Allows printable ASCII characters plus tab. Non-allowed characters are replaced with underscore.
    /// </summary>
    public static string SanitizeHeaderValue(this string value)
    {
        // Null and empty values are returned unchanged.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        var sb = new System.Text.StringBuilder(value.Length);
        
        // For example "a\r\nb" becomes "a__b". Non-ASCII letters are replaced too.
        foreach (char c in value)
        {
            // Allow only printable ASCII (space through tilde) and tab
            if ((c >= 0x20 && c <= 0x7E) || c == '\t')
            {
                sb.Append(c);
            }
            else
            {
                // Replace disallowed characters (including CR/LF and other control chars)
                sb.Append('_');
            }
        }

        // Trim also removes leading and trailing spaces and tabs, so the result can be shorter
        // than the input.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// This is here to provide safety on usages of this library that provide user input
    /// as part of the uri for an http accessor call.
    /// </summary>
    /// <param name="address"></param>
    /// <returns></returns>
    public static Uri SanitizeUri(string address) =>
        SanitizeUri(new Uri(address));

    /// <summary>
    /// This is here to provide safety on usages of this library that provide user input
    /// as part of the uri for an http accessor call.
    /// </summary>
    /// <param name="uri"></param>
    /// <returns></returns>
    public static Uri SanitizeUri(this Uri uri) 
    {
        SanitizeHost(uri.Host);
        // Returns the same instance. Validation only throws and never rewrites.
        return uri;
    }

    /// <summary>
    /// This is here to provide safety on usages of this library that provide user input
    /// as part of the uri for an http accessor call.
    /// </summary>
    public static void SanitizeHost(string host) 
    {
        if (host.Contains('/') || host.Contains(".."))
        {
            throw new InvalidOperationException(
                "Host cannot contain a path");
        }

        // With a safe domain or a safe list set, a host passes if it equals a safe domain or ends
        // with "." plus one. Because the dot is required, "badexample.com" fails for
        // "example.com". List entries compare ignoring case.
        if ((SafeHttpAccessorDomain != "" || SafeHttpAccessorDomainList.Count > 0)
                && !host.Equals(SafeHttpAccessorDomain, StringComparison.OrdinalIgnoreCase)
                && (SafeHttpAccessorDomain == "" || !host.EndsWith(("." + SafeHttpAccessorDomain), StringComparison.OrdinalIgnoreCase))
                && !SafeHttpAccessorDomainList.Contains(host)
                && !SafeHttpAccessorDomainList.Any(domain => host.EndsWith(("." + domain), StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "Host is not in the safe list");
        }
    }

    /// <summary>
    /// Various URI elements will often contain sensitive information, which is fine when we are sending them back to the server,
    /// but not OK in logs. This method takes a URI, and heuristically determines what might be sensitive, and obfuscates that
    /// for the purpose of posting log messages to Application Insights.
    /// 
    /// Note that this does make the URI explicitly unusable, however its important that we can still understand the context
    /// in which the error was raised.
    /// </summary>
    /// <param name="uri"></param>
    /// <param name="maskValue"></param>
    /// <returns></returns>
    public static string SanitizeUriForLogs(string uri, string maskValue = "[REDACTED]")
    {
        if (string.IsNullOrEmpty(uri))
        {
            return uri;
        }

        try
        {
            // Some relative URIs (e.g., "/auth-kong/login-actions/authenticate?session_code=...")
            // are intentionally accepted by UriBuilder via the static RelativeUriBase,
            // so we need to remember (and restore) the relative nature of them afterwards.
            var isRelativeUri = uri.StartsWith("/") && !uri.StartsWith("//");
            // A leading "//" is protocol-relative, so it is not treated as a relative path.
            var builder = isRelativeUri
                ? new UriBuilder(new Uri(RelativeUriBase, uri))
                : new UriBuilder(uri);

            var changed = false;

            // 1) Sanitize the query string
            var queryParams = HttpUtility.ParseQueryString(builder.Query);
            // Keys match ignoring case, so "Access_Token" is masked as well.
            foreach (var key in GetKeysToMask(queryParams))
            {
                // Setting by key replaces every value of a repeated parameter with a single mask.
                queryParams[key] = maskValue;
                changed = true;
            }

            if (changed)
            {
                builder.Query = queryParams.ToString();
            }

            // 2) Heuristically sanitize fragment if it behaves like a query string
            var fragmentChanged = false;
            // A fragment such as "#access_token=...&state=..." is parsed like a query. Other
            // fragments have no matching keys and stay unchanged.
            if (!string.IsNullOrEmpty(builder.Fragment))
            {
                try
                {
                    var fragmentParams = HttpUtility.ParseQueryString(builder.Fragment.TrimStart('#'));
                    foreach (var key in GetKeysToMask(fragmentParams))
                    {
                        fragmentParams[key] = maskValue;
                        fragmentChanged = true;
                    }

                    if (fragmentChanged)
                    {
                        builder.Fragment = fragmentParams.ToString();
                    }
                }
                catch
                {
                    // Leave the fragment as-is if we can't parse it
                }
            }

            if (changed || fragmentChanged)
            {
                var sanitized = builder.Uri.ToString();
                return isRelativeUri
                    ? sanitized.Substring(RelativeUriBase.GetLeftPart(UriPartial.Authority).Length)
                    : sanitized;
            }

            // Unchanged URIs return the original string, not a re-normalized form.
            return uri;
        }
        catch
        {
            // Fallback: return the original URI string rather than throwing or returning null.
            return uri;
        }
    }

    public static string SanitizeUriForLogs(Uri uri, string maskValue = "[REDACTED]") =>
        SanitizeUriForLogs(uri?.ToString(), maskValue);

#region Sensitive Parameters Obfuscation

    /// <summary>
    /// Heuristically determined as to which query string parameters might contain sensitive
    /// information and should thus be obfuscated when logging.
    /// </summary>
    private static readonly HashSet<string> SensitiveParameters = new(StringComparer.OrdinalIgnoreCase)
    {
        "code",
        "code_challenge",
        "code_verifier",
        "client_secret",
        "access_token",
        "refresh_token",
        "id_token",
        "token",
        "password",
        "client_assertion",
        "assertion",
        "saml_response",
        "saml_request",
    };

    /// <summary>
    /// Used as a base for relative URIs, as those are otherwise not accepted by UriBuilder.
    /// </summary>
    private static readonly Uri RelativeUriBase = new("http://localhost");
#endregion

    public static HashSet<string> SafeHttpAccessorDomainList { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    public static string SafeHttpAccessorDomain { get; set; } = "";

    /// <summary>
    /// ToList takes a snapshot, because callers assign into the same collection while iterating.
    /// Null keys, from parameters without a name, are skipped.
    /// </summary>
    private static IEnumerable<string> GetKeysToMask(NameValueCollection nvc) => 
        nvc.AllKeys.Where(key => key != null && SensitiveParameters.Contains(key)).ToList();

    public static bool IsNxxError(this HttpStatusCode statusCode, int codeRange) =>
        ((int)statusCode).IsNxxError(codeRange);

    public static bool IsNxxError(this int statusCode, int codeRange)
    {
        // Single digits are shorthand: 4 becomes 400, so 404 is in range and 500 is not.
        if (codeRange < 10)
        {
            codeRange *= 100;
        }

        // Any other value must be a multiple of 100, so 40 and 450 throw.
        if (codeRange % 100 != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(codeRange));
        }

        // The start is inclusive and the end exclusive, e.g. 400 to 499.
        return statusCode >= codeRange && statusCode < codeRange + 100;
    }

    internal static string FormatHeaderValues(KeyValuePair<string, IEnumerable<string>> header)
    {
        if (header.Value == null)
        {
            return null;
        }

        // Sensitive values keep only their length, e.g. "Bearer abc" becomes "*(10)". Null values
        // are left out of the joined list.
        bool doObs = IsSensitiveHeader(header.Key);

        return string.Join(",", header.Value.Where(val => val != null).Select(val => FormatHeaderValue(val, doObs)));
    }
    internal static string FormatHeaderValue(string val, bool doObs)
    {
        if (doObs == false)
        {
            return val;
        }

        return $"*({val.Length})";
    }
    internal static bool IsSensitiveHeader(string key)
    {
        if (string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any header name containing "token" in any case counts, such as "X-Csrf-Token".
        if (key.Contains("token", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
/// <summary>
    /// Configuration options for API requests
    /// </summary>
    public class SendRequestOptions
    {
        /// <summary>
        /// In seconds. Null means only the client's own timeout and the caller's token apply.
        /// </summary>
        public int? Timeout { get; set; }
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public CancellationToken CancellationToken { get; set; }
    }
}
}
