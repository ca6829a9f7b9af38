using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using System;

namespace TalmeVio.Logging
{
    /// <summary>
    /// Adds App Service site and slot names plus the resource fields from TelemetryResource.Current
    /// to the global properties of each telemetry item it is given.
    /// </summary>
    public class AzureAppServiceTelemetryInitializer : ITelemetryInitializer
    {
        /// <summary>
        /// Read once per process when the type is first used, so changing the variables later has
        /// no effect.
        /// </summary>
        static readonly string SiteName = Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME");
        static readonly string SlotName = Environment.GetEnvironmentVariable("WEBSITE_SLOT_NAME");

        public void Initialize(ITelemetry telemetry)
        {
            // site name/slot name properties, emitted only when the env vars are set
            if (!string.IsNullOrEmpty(SiteName))
                telemetry.Context.GlobalProperties["Site-Name"] = SiteName;
            if (!string.IsNullOrEmpty(SlotName))
                telemetry.Context.GlobalProperties["Slot-Name"] = SlotName;

            // then stamp the resource triad as OpenTelemetry alias globals. GlobalProperties become
            // custom-dimension values on every exported row (traces, requests, dependencies, exceptions,
            // page views), so each ingested span/log/request carries deployment_environment_name
            var resource = TelemetryResource.Current;
            // With no Current resource set, only the site and slot names are stamped.
            if (resource == null)
                return;
            Set(telemetry, "service_name", resource.ServiceName);
            Set(telemetry, "deployment_environment_name", resource.DeploymentEnvironmentName);
            Set(telemetry, "deployment_environment_region", resource.DeploymentEnvironmentRegion);
            Set(telemetry, "deployment_environment_category", resource.DeploymentEnvironmentCategory);
            Set(telemetry, "version", resource.Version);
        }

        /// <summary>
        /// Null or empty values are skipped, so an unset field leaves any earlier value for that
        /// key unchanged.
        /// </summary>
        static void Set(ITelemetry telemetry, string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
                telemetry.Context.GlobalProperties[key] = value;
        }
    
}

}
