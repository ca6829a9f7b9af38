/*
 * Adapts the shared logger configuration for the web app. Each override starts from the base class
 * result, so its defaults are kept. The telemetry configuration gains two initializers, one of
 * which fills in missing request URLs, and the telemetry client's cloud role name is set from
 * application settings, so this app's telemetry can be told apart from other roles.
 */
using System.Collections.Concurrent;
using System.Configuration;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Web;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using TalmeVio.Logging;


namespace TalmeVio.Web.Core.Logging
{
    public class TalmeVioLogger
    {
        public class Configuration : TalmeVio.TalmeVioLogger.Configuration
        {
            protected override TelemetryConfiguration CreateTelemetryConfig()
            {
                var config = base.CreateTelemetryConfig();

                config.TelemetryInitializers.Add(new AzureAppServiceTelemetryInitializer());
                config.TelemetryInitializers.Add(new HttpRequestUrlTelemetryInitializer());

                return config;
            }

            protected override TelemetryClient CreateTelemetryClient()
            {
                var telemetryClient = base.CreateTelemetryClient();

                telemetryClient.Context.Cloud.RoleName = AppSettings.RoleName;

                return telemetryClient;
            }
        }
    }
}
