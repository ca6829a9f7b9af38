/*
 * Writes request details to the logger and attaches per-request properties to it. LogRequest logs
 * the raw URL at debug level. It logs the user, session id, query string, form and any service
 * message at verbose level. EnrichWithRequestInfo returns the disposable that PushProperties gives
 * back.
 */
using System;
using System.ServiceModel;
using System.Web;
using System.Web.SessionState;
using TalmeVio.Reflection;
using static TalmeVio.TalmeVioLogger;

namespace TalmeVio.Web.Site
{
    internal static class LoggingExtensions
    {
        public static void LogRequest(this TalmeVioLogger _logger, HttpContext Context, OperationContext OperationContext)
        {
            HttpRequest httpRequest = Context?.Request;
            HttpSessionState Session = Context?.Session;

            _logger.Debug("Running request for {url}", httpRequest?.RawUrl);
            // The user lookup sits behind the level check and a try/catch, so a failure reading
            // the identity is logged as an error and does not stop the rest of the logging.
            if (_logger.IsEnabled(LogEventLevel.Verbose))
            {
                try
                {
                    string current_user = Context?.User?.Identity?.Name;
                    _logger.Verbose("Request User {user}", current_user);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error logging user");
                }
            }
            _logger.Verbose("Request SessionID {sessionId}", Session?.SessionID);
            _logger.Verbose("Request querystring {@queryString}", httpRequest?.QueryString);
            _logger.Verbose("Request form {@form}", httpRequest?.Form);
            if (OperationContext != null)
            {
                _logger.Verbose("Request message {$message}", OperationContext?.RequestContext?.RequestMessage);
            }
        }

        public static IDisposable EnrichWithRequestInfo(this TalmeVioLogger _logger, HttpContext Context)
        {
            // The session id falls back to "unknown" when there is no session. The client session
            // id then falls back to the server one, and a missing request id gets a fresh Guid.
            var serverSessionId = Context.Session?.SessionID ?? "unknown";
            var clientSessionId = Context.Request.Headers["X-Client-Session-Id"] ?? serverSessionId;
            var clientRequestId = Context.Request.Headers["X-Client-Request-Id"] ?? Guid.NewGuid().ToString();
            var clientVersion = Assembly.GetVersion().ToString();

            return _logger.PushProperties(false,
                ("AspNet-Session-Id", serverSessionId),
                ("Client-Session-Id", clientSessionId),
                ("Client-Request-Id", clientRequestId),
                ("Client-Version", clientVersion));
        }
    }
}
