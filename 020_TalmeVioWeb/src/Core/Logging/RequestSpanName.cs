using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace TalmeVio.Web.Core.Logging
{
    public static class RequestSpanName
    {
        /// <summary>
        /// Span name built from the HTTP method and the app-relative request path.
        /// </summary>
        public static string For(HttpRequestBase request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Exclude leading ~ (e.g. "~/Init/"), because PathTelemetryInitializer does the same for us.
            string path = request.AppRelativeCurrentExecutionFilePath.TrimStart('~') + request.PathInfo;
            // Example: GET with path "~/Init/" and empty PathInfo gives "GET /Init/".
            return $"{request.HttpMethod} {path}";
        }

        #region ASP.NET MVC 5.2 controller route

        // "controller" and "action" are the literal parameters of the default route template.
        private static readonly string[] _literalRouteParameters =
        {
            "controller",
            "action",
        };

        /// <summary>
        /// Span name for ASP.NET MVC routing, built from the HTTP method and the route template
        /// with its literal parameters replaced by their bound values.
        /// </summary>
        public static string ForRoute(
            string httpMethod,
            string routeTemplate,
            IReadOnlyDictionary<string, string> boundValues)
        {
            if (routeTemplate == null)
            {
                throw new ArgumentNullException(nameof(routeTemplate));
            }

            // Empty segments from leading, trailing or doubled slashes are removed, so the result
            // never contains "//".
            IEnumerable<string> normalizedRouteTemplateSegments = routeTemplate
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(segment => FormatSegment(segment, boundValues))
                .Where(segment => segment != null);

            // If every segment is dropped, the route becomes "/".
            string normalizedRoute = "/" + string.Join("/", normalizedRouteTemplateSegments);
            return $"{httpMethod} {normalizedRoute}";
        }

        private static string FormatSegment(string segment, IReadOnlyDictionary<string, string> boundValues)
        {
            // Only a whole segment wrapped in braces counts as a parameter; "a{b}" stays as it is.
            if (!(segment.StartsWith("{") && segment.EndsWith("}")))
            {
                return segment;
            }

            string boundValueKey = segment.Substring(1, segment.Length - 2); // strip "{}"
            // boundValues must not be null once a parameter segment is reached.
            if (!boundValues.TryGetValue(boundValueKey, out string boundValue) ||
                string.IsNullOrEmpty(boundValue))
            {
                // Exclude unnecessary parameters, e.g. requests to "/Error"
                return null;
            }

            // Replace bound literal parameters only, e.g. "/Init/GetEnvironment" instead of "/{controller}/{action}".
            // Other parameters are kept as they appear in the template.
            if (!_literalRouteParameters.Contains(boundValueKey, StringComparer.OrdinalIgnoreCase))
            {
                // Example: "/{controller}/{action}/{id}" with controller=Init, action=Get, id=5
                // gives "/Init/Get/{id}", which keeps the number of names low.
                return segment;
            }

            return boundValue;
        }

        #endregion
    }
}
