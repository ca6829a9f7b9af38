/*
 * Fills in the URL on request telemetry that has none, using the current HTTP request's URL cut
 * after the path so the query string is dropped. Telemetry that already has a URL, or that is sent
 * outside a request, is left unchanged.
 */
using System;
using System.Web;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace TalmeVio.Web.Core.Logging
{
    public class HttpRequestUrlTelemetryInitializer : ITelemetryInitializer
    {
        public void Initialize(ITelemetry telemetry)
        {
            if (telemetry is RequestTelemetry requestTelemetry
                && requestTelemetry.Url == null)
            {
                var httpRequest = HttpContext.Current?.Request;

                if (httpRequest != null)
                {
                    requestTelemetry.Url = new Uri(httpRequest.Url.GetLeftPart(UriPartial.Path));
                }
            }
        }
    }
}
