/*
 * Looks up named connection strings and app settings in web configuration; app settings fall back
 * to an environment variable.
 */
using System;

using System.Web.Configuration;

using TalmeVio.Model;

namespace TalmeVio.Web
{
    public class ConnectionStringProvider : IConnectionStringProvider
    {
        public bool TryGetConnectionString(string name, out string connectionString)
        {
            connectionString = WebConfigurationManager.ConnectionStrings[name]?.ConnectionString;
            // An entry that exists with an empty string still counts as found; only a missing name
            // returns false.
            return connectionString != null;
        }

        public bool TryGetAppSetting(string name, out String value)
        {
            value = WebConfigurationManager.AppSettings[name];
            if (!String.IsNullOrEmpty(value))
                return true;

            // Reached when the config value is missing or empty; an empty variable also returns
            // false.
            value = System.Environment.GetEnvironmentVariable(name);
            return !String.IsNullOrEmpty(value);
        }
    }
}
