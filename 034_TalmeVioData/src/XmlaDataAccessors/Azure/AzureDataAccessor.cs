using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using TalmeVio.Collections;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Access;
using AzureJson = TalmeVio.Data.AnalysisServices.AzureCommon.AzureJson;
using AzureApiUtility = TalmeVio.Data.AnalysisServices.AzureCommon.AzureApiUtility;
using AzureUtility = TalmeVio.Data.AnalysisServices.AzureCommon.AzureUtility;

namespace TalmeVio.Data.XmlaDataAccessors.Azure
{
    /// <summary>
    /// Azure Analysis Services XMLA implementation
    /// </summary>
    public class AzureDataAccessor : AnalysisServicesDataAccessor
    {
        /// <summary>
        /// Current settings object
        /// </summary>
        AnalysisServicesAzureSettings _settings;

        /// <summary>
        /// Only works for webforms
        /// </summary>
        bool _stopImpOverride;

        /// <summary>
        /// Azure data accessor
        /// </summary>
        /// <param name="currentCulture"></param>
        /// <param name="factory"></param>
        public AzureDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory)
            : base(currentCulture, factory)
        {
        }

        /// <summary>
        /// Add activity id to connection
        /// </summary>
        protected override bool SendActivityId(Connection conn) => true;

        /// <summary>
        /// Only use the constructed connection string for timeouts and log categorization and the SSAS Azure Link for connecting - use our own open-up code.
        /// </summary>
        public override string GetAdomdConnectionString(Connection Conn)
        {
            // The Data Source override is kept only for the duration of the base call; the finally
            // block removes it so the resolved server name never stays on the connection.
            var replacedDataSource = false;
            try
            {
                if (Conn.Properties.TryGetValue("XL3_MS_SERVER_NAME", out var resolvedServerName))
                {
                    Conn.Properties["Data Source"] = resolvedServerName;
                    replacedDataSource = true;
                }
                return base.GetAdomdConnectionString(Conn);
            }
            finally
            {
                if (replacedDataSource)
                    Conn.Properties.Remove("Data Source");
            }
        }

        /// <summary>
        /// Build connect-string properties
        /// </summary>
        protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
        {
            // Apply AAD token if present?
            if (Conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var tok))
            {
                // With a token, the token is sent as the password and impersonation is requested.
                // Integrated Security is used only when there is no token and no password is
                // required.
                TryAddPropToConnectionString(Conn, sb, "Password", tok);
                TryAddPropToConnectionString(Conn, sb, "Persist Security Info", "True"); // Required for SSPI to be used to open workbooks with external connections
                TryAddPropToConnectionString(Conn, sb, "Impersonation Level", "Impersonate");
            }
            else if (!Conn.RequiresPassword.Value)
                TryAddPropToConnectionString(Conn, sb, "Integrated Security", "SSPI");
            // The Azure-specific properties are added before the base properties;
            // TryAddPropToConnectionString decides what happens when a name is already present.
            base.AddStandardConnectionProperties(Conn, sb);
        }

        /// <summary>
        /// If the OLEDB connection fails, get the TenantId from the error message, to use UPN auth with the proper tenant id
        /// </summary>
        protected override void Open(Connection conn, IXmlaConnection xmlaConn)
        {
            try
            {
                base.Open(conn, xmlaConn);
            }
            catch (Exception ex)
            {
                // The original exception is always rethrown. This step only saves the tenant so a
                // later attempt can use it.
                if (ex is XmlaException || ex is ConnectionException)
                {
                    if (!conn.Properties.ContainsKey("XL3_TENANT"))
                    {
                        // Expects: tenant id in parenthesis as 2nd match from the left, e.g. "...is https://login.windows.net/11122233-4455-6677-8899-aabbccddeeff/oauth2..."
                        MatchCollection m = Regex.Matches(ex.Message, "[0-9a-fA-F]{8}[-]?([0-9a-fA-F]{4}[-]?){3}[0-9a-fA-F]{12}");
                        // The second GUID-shaped match in the message is taken as the tenant. If
                        // there are fewer than two matches, nothing is recorded.
                        if (m.Count > 1)
                        {
                            string TenantFromError = m[1].Value;

                            // The tenant is marked non-persisted because it depends on the
                            // environment, so it is never written with the saved connection.
                            conn.Properties["XL3_TENANT"] = TenantFromError; // Save TenantId to connection properties for easy retrieval later

                            // Ensure this is not written to disk, since it can be environment dependent
                            conn.Properties.NonPersistedKeys.Add("XL3_TENANT");
                        }
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Generic settings
        /// </summary>
        public override object Settings
        {
            set => _settings = value as AnalysisServicesAzureSettings;
            get => _settings;
        }

        /// <summary>
        /// Only works for webforms
        /// </summary>
        public override bool StopImpersonatingDuringDataAccess
        {
            set => _stopImpOverride = value;
            // Returns the setting from the settings object when one is assigned; the value set
            // directly is used only when no settings object exists.
            get => _settings?.StopImpersonatingDuringDataAccess ?? _stopImpOverride;
        }

        static string GetConnectionServerName(Connection Conn)
        {
            Conn.Properties.TryGetValue("XL3_MS_SERVER_NAME", out string serverName);
            return serverName ?? Conn.Server.Value;
        }

        /// <summary>
        /// Get the resource id used when requesting a security token for this connection
        /// </summary>
        public override string GetSecurityTokenResource(Connection Conn) => ResourceIdFromServerName(Conn);

        static string ResourceIdFromServerName(Connection Conn) => ResourceIdFromServerName(GetConnectionServerName(Conn));
        static string ResourceIdFromServerName(string serverName)
        {
            try
            {
                var serverUri = new Uri(serverName);
                return $"https://{serverUri.Host}";
            }
            catch
            {
                return null;
            }
        }

        static string AzureServerNameFromServerName(Connection Conn) => AzureServerNameFromServerName(GetConnectionServerName(Conn));
        static string AzureServerNameFromServerName(string serverName)
        {
            try
            {
                var serverUri = new Uri(serverName);
                // The path without its leading slash is the Azure server name. For example, /srv
                // becomes srv.
                return serverUri.AbsolutePath.Substring(1);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Configure commands so that dates are handled correctly.
        /// </summary>
        protected override void ConfigureCommand(Connection conn, IXmlaCommand cmd, QueryTypes queryType, MdxCommandPropertyCollection commandProperties = null)
        {
            XmlaDataAccessor.ConfigureAnalysisServicesCommand(cmd);
            base.ConfigureCommand(conn, cmd, queryType, commandProperties);
        }

        const string XLNameCol = "XL3_NAME";
        const string XLTenantCol = "XL3_TENANT";

        /// <summary>
        /// Add a XL3_TENANT field to the server list that links the tenant Id for use in determining Azure user types; only for the current server
        /// </summary>
        public override Dictionary<string, string> GetServerProps(Connection Conn)
        {
            // Always return all columns for server dimension
            string serverName = Conn.Server.Value;

            // Rows are cached per server name, so the link lookup and the cluster call run only on
            // a cache miss.
            if (TryGetCachedRow(Conn, Schemas.Server, (row) => row[XLNameCol] == serverName, out var result))
                return result;

            result = CreateMetadataDictionary();
            result[XLNameCol] = serverName;
            result["XL3_TYPE"] = 2.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The link is resolved before the resource and server names are computed so that they
            // come from the resolved address.
            if (Conn.Server.Value.StartsWith("link://", StringComparison.OrdinalIgnoreCase))
                ResolveSsasAzureLink(Conn);

            var myAzureUtil = new AzureApiUtility();
            string resourceId = ResourceIdFromServerName(Conn);
            string azureServer = AzureServerNameFromServerName(Conn);
            var clusterDetails = myAzureUtil.GetClusterInfo(resourceId, azureServer);
            result[XLTenantCol] = clusterDetails.TenantId;
            TryCacheOlapRow(Conn, Schemas.Server, XLNameCol, result);

            return result;
        }

        void ResolveSsasAzureLink(Connection conn)
        {
            if (!conn.Properties.ContainsKey("XL3_MS_SERVER_NAME"))
            {
                // The link URI is fetched over HTTPS, and the first line of the response is taken
                // as the resolved server name.
                var fullLink = new UriBuilder(conn.Server.Value) { Scheme = Uri.UriSchemeHttps }.Uri;
                string resolved;
                // Blocks on .Result; if the request fails, the exception escapes and no name is
                // stored.
                using (Stream stream = TalmeVio.Net.GetHttpClient(true, false).GetStreamAsync(fullLink).Result)
                using (var reader = new StreamReader(stream))
                    resolved = reader.ReadLine();
                conn.Properties.Add("XL3_MS_SERVER_NAME", resolved);

                // Ensure this is not written to disk, since it can be environment dependent
                conn.Properties.NonPersistedKeys.Add("XL3_MS_SERVER_NAME");
            }
        }

        /// <summary>
        /// Add the tenant ID to the connection properties if it's not already. Allows us to set it when opening Office365 files
        /// This is a security improvement, so we don't point to an attacker's AD tenant
        /// </summary>
        public override void UpdateAuthenticationProperties(Connection conn)
        {
            // Nothing to do
            if (conn.Properties.ContainsKey("XL3_TENANT"))
                return;

            // GetServerProps may resolve links and call the cluster API, so this is reached only
            // when no tenant is set yet.
            if (GetServerProps(conn).TryGetValue(XLTenantCol, out var tenantId))
            {
                conn.Properties["XL3_TENANT"] = tenantId;
                conn.Properties.NonPersistedKeys.Add("XL3_TENANT");
            }

        }

        /// <summary>
        /// Configure connection to detect unauthorized exception
        /// </summary>
        protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
        {
            // The base classification is checked first; this fallback applies only to unauthorized
            // exceptions the base did not recognise.
            if (base.TryGetExceptionErrorCodeImpl(conn, ex, out errorCode))
                return true;
            if (AzureUtility.IsUnauthorizedException(ex))
            {
                errorCode = 1996553985;
                return true;
            }

            return false;
        }
    }
}
