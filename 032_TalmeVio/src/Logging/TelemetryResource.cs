/*
 * Holds the service's deployment identity for logs and telemetry. FromConfiguration reads each
 * field from appSettings first and the environment second, keeps the category only if it is one of
 * a fixed set, and takes the version string from Assembly.GetVersion. The constructor turns empty
 * strings into null, so consumers only need to test for null. Current is a settable static slot
 * for an instance that other code publishes.
 */
using System;
using System.Configuration;
using TalmeVio.Reflection;

namespace TalmeVio.Logging
{
    public sealed class TelemetryResource
    {
        private static readonly string[] AllowedCategories =
        {
            "lab",
            "dev",
            "int",
            "perf",
            "stage",
            "qaprod",
            "prod"
        };

        public TelemetryResource(
            string serviceName,
            string deploymentEnvironmentName,
            string deploymentEnvironmentRegion,
            string deploymentEnvironmentCategory,
            string version)
        {
            ServiceName = EmptyToNull(serviceName);
            DeploymentEnvironmentName = EmptyToNull(deploymentEnvironmentName);
            DeploymentEnvironmentRegion = EmptyToNull(deploymentEnvironmentRegion);
            DeploymentEnvironmentCategory = EmptyToNull(deploymentEnvironmentCategory);
            Version = EmptyToNull(version);
        }

        /// <summary>
        /// Nothing in this class assigns it, so it stays null until set and readers must handle
        /// that.
        /// </summary>
        public static TelemetryResource Current { get; set; }

        public string ServiceName { get; }

        public string DeploymentEnvironmentName { get; }

        public string DeploymentEnvironmentRegion { get; }

        public string DeploymentEnvironmentCategory { get; }

        public string Version { get; }

        public static TelemetryResource FromConfiguration()
        {
            return new TelemetryResource(
                Read("ServiceName"),
                Read("DeploymentEnvironmentName"),
                Read("DeploymentEnvironmentRegion"),
                NormalizeCategory(Read("DeploymentEnvironmentCategory")),
                ReadEntryVersion());
        }

        private static string Read(string key)
        {
            // An empty app setting counts as missing, so the environment variable of the same name
            // is tried next; if both are absent the result is null.
            var value = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(value))
                return value;

            return Environment.GetEnvironmentVariable(key);
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "prod" is kept, while "Prod" or "production"
        /// becomes null.
        /// </summary>
        private static string NormalizeCategory(string category)
        {
            if (string.IsNullOrEmpty(category))
                return null;

            for (var i = 0; i < AllowedCategories.Length; i++)
            {
                if (string.Equals(AllowedCategories[i], category, StringComparison.Ordinal))
                    return category;
            }

            return null;
        }

        private static string ReadEntryVersion()
        {
            return Assembly.GetVersion().ToString();
        }

        private static string EmptyToNull(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
