/*
 * Adapts the shared Azure AD authentication for the Excel add-in. The client ID, secret, redirect
 * URI and authority come from user settings when they are set, and otherwise from the
 * TalmeVioAzureApp constants or the base class. Each configured app's MSAL user token cache is
 * registered with one static MsalCacheHelper, so tokens persist in a file under the settings' app
 * data path. For Britevio connections, OAuth app definitions are downloaded once from a configured
 * JSON URL, held statically, and matched against the connection's server URL and tenant.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalmeVio.Data;
using TalmeVio.Identity;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.Controller
{
    /// <summary>
    /// The Client app we use to authenticate to Azure for v2 endpoints.
    /// </summary>
    public class TalmeVioAzureApp
    {
        /// <summary>
        /// Fallbacks used by the overrides below whenever the matching user setting is null or
        /// empty.
        /// </summary>
        public const string ClientID = "<azure-client-id>";
        public const string RedirectUri = "https://login.live.com/oauth20_desktop.srf";
        /// <summary>
        /// ClientSecret below returns null unless AzureClientSecret is set in user settings.
        /// </summary>
        public const string ClientSecret = null; // can be provided by admin using user setting
    }

    public class ActiveDirectoryAuthentication : TalmeVio.Identity.ActiveDirectoryAuthentication
    {
        private UserSettings _settings;

        private static MsalCacheHelper _cacheHelper;

        public ActiveDirectoryAuthentication(HttpClient httpClient = null, ISecurityKeyReader keyReader = null) : base(httpClient, keyReader)
        {
            // Settings are resolved once; the property overrides read this instance on every call,
            // so later edits to the same settings object are seen.
            _settings = (UserSettings)ServiceProvider.Current.GetInstance<TalmeVio.Model.IUserSettings>();
        }

        protected override IClientApplicationBase CreateAppForSilentAcquire(AuthenticationRequest authRequest)
        {
            return CreatePublicApp(authRequest);
        }

        protected override async Task ConfigureApplication(IClientApplicationBase app)
        {
            // Base configuration runs first, then the app's user token cache is bound to the disk
            // cache. When GetTokenCache returns null, tokens stay in memory only.
            await base.ConfigureApplication(app);

            MsalCacheHelper cache = await GetTokenCache();
            if (cache != null)
            {
                cache.RegisterCache(app.UserTokenCache);
            }
        }

        protected override string ClientID => _settings.AzureClientID.IsNullOrEmpty() ? TalmeVioAzureApp.ClientID : _settings.AzureClientID;
        protected override string ClientSecret => _settings.AzureClientSecret.IsNullOrEmpty() ? TalmeVioAzureApp.ClientSecret : _settings.AzureClientSecret;

        protected override string RedirectUri => _settings.AzureRedirectUri.IsNullOrEmpty() ? TalmeVioAzureApp.RedirectUri : _settings.AzureRedirectUri;
        public override string Authority => _settings.AzureAuthorityUrl.IsNullOrEmpty() ? base.Authority : _settings.AzureAuthorityUrl;

        public override string OAuthDefaultRedirectUri => "https://localhost/SSOToken.html";

        public override void ClearTokens()
        {
            // The disk cache is cleared before the base class clears its own tokens, so no
            // persisted token outlives the call.
            ClearCache();
            base.ClearTokens();
        }

        private void ClearCache()
        {
            // The async work runs on a thread-pool thread, so this synchronous method can block on
            // Wait without its continuation needing the caller's synchronization context.
            Task.Run(async () => await ClearCacheAsync()).Wait();
        }

        private async Task ClearCacheAsync()
        {
            MsalCacheHelper cache = await GetTokenCache();
            if (cache != null)
            {
                cache.Clear();
            }
        }

        public override async Task ClearLordanorTokens()
        {
            // Builds an app for a fixed client and tenant, then removes each account in its cache
            // before the base class does its own clearing.
            var app = await CreateApp("<client-id>", "<tenant-id>", "https://login.live.com/oauth20_desktop.srf");
            var accounts = await app.GetAccountsAsync();
            foreach (IAccount account in accounts)
            {
                await app.RemoveAsync(account);
            }

            await base.ClearLordanorTokens();
        }

        /// <summary>
        /// Created lazily and shared by all instances. If creation throws, the field stays null and
        /// null is returned, so the next call tries again.
        /// </summary>
        private static async Task<MsalCacheHelper> GetTokenCache()
        {
            if (_cacheHelper == null)
            {
                try
                {
                    UserSettings settings = (UserSettings)ServiceProvider.Current.GetInstance<TalmeVio.Model.IUserSettings>();

                    String appDataPath=settings.AppDataPath;

                    StorageCreationPropertiesBuilder storageBuilder = new StorageCreationPropertiesBuilder
                        (cachefileName, appDataPath);
                    StorageCreationProperties storageProps = storageBuilder.Build();
                    _cacheHelper = await MsalCacheHelper.CreateAsync(storageProps);
                }
                catch (Exception)
                {
                    // Couldn't create the cache file on disk - continue without it
                }
            }

            return _cacheHelper;
        }

        /// <summary>
        /// An OAuth app definition tagged with the Britevio server URL and tenant it serves, the
        /// two keys GetBritevioAuthenticationRequest matches on.
        /// </summary>
        private class OAuthConfigurationForDatabase : OAuthConfiguration
        {
            public OAuthConfigurationForDatabase() { }

            public string Server { get; set; }
            public string Database { get; set; }
        }

        private static OAuthConfigurationForDatabase[] _britevioOAuthConfigs = null;
        /// <summary>
        /// Loaded once and shared by all instances. If loading throws, the field stays null and the
        /// next call downloads again.
        /// </summary>
        private OAuthConfigurationForDatabase[] GetBritevioOAuthApps(EndpointTypes endpointType)
        {
            if (_britevioOAuthConfigs == null)
            {
                InitBritevioOAuthRequests();
            }
            return _britevioOAuthConfigs;
        }
        /// <summary>
        /// Three response shapes are accepted: a bare JSON array; an object whose "d" is a string
        /// holding a JSON array, as in {"d":"[{...}]"}; or an object whose "value" is an array.
        /// Anything else raises ArgumentException, with the raw response text in the inner
        /// exception.
        /// </summary>
        private void InitBritevioOAuthRequests()
        {
            string url = ((UserSettings)ServiceProvider.Current.GetInstance<TalmeVio.Model.IUserSettings>()).BritevioSettings.OAuthAppsJsonUrl;
            if (url.IsNullOrEmpty())
            {
                throw new ArgumentNullException("Britevio OAuth apps source not configured.");
            }

            using (var response = Net.GetHttpClient(true).GetAsync(url).Result)
            {
                JArray oauthApps;
                string raw_json = response.Content.ReadAsStringAsync().Result;
                try
                {
                    oauthApps = JArray.Parse(raw_json);
                }
                catch
                {
                    try
                    {
                        {
                        var list = JObject.Parse(raw_json);
                            var dataToken = list["d"];
                            if (dataToken != null && dataToken.Type == JTokenType.String)
                            {
                                oauthApps = JArray.Parse(dataToken.ToString());
                            }
                            else if (list["value"] is JArray valueArray)
                            {
                                oauthApps = valueArray;
                            }
                            else
                            {
                                throw new ArgumentException("Could not find property 'd' in object");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException("Could not parse JSON", new ArgumentException($"Invalid JSON {raw_json}", ex));
                    }

                }

                // Each entry supplies britevioUri, tenant, clientId, authorizeUri, tokenUri and
                // redirectUri. Response type and token type are fixed to "token" and
                // "access_token".
                _britevioOAuthConfigs = oauthApps.Select(app => new OAuthConfigurationForDatabase
                {
                    Server = app["britevioUri"].ToString(),
                    Database = app["tenant"].ToString(),
                    ClientID = app["clientId"].ToString(),
                    AuthorizeUri = app["authorizeUri"].ToString(),
                    TokenUri = app["tokenUri"].ToString(),
                    RedirectUri = app["redirectUri"].ToString(),
                    ResponseType = "token",
                    TokenType = "access_token"
                }).ToArray();
            }
        }

        public override AuthenticationRequest GetBritevioAuthenticationRequest(object connection, TalmeVio.Identity.ActiveDirectoryAuthentication.EndpointTypes endpointType)
        {
            Connection con = (Connection)connection;
            TalmeVio.Data.DataEngine db = ServiceProvider.Current.GetInstance<TalmeVio.Data.DataEngine>();
            // The connection's server properties INC_ROOT_URL and XL3_TENANT select which
            // downloaded app applies.
            string serverURL = db.GetServerProp(con, "INC_ROOT_URL");
            string database = db.GetServerProp(con, "XL3_TENANT");

            var reqDetails = GetBritevioOAuthApps(endpointType).FirstOrDefault(x => string.Equals(x.Server, serverURL, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Database, database, StringComparison.OrdinalIgnoreCase));
            if(reqDetails is null)
            {
                // Having no match is an error, not a fallback. The message joins server and tenant
                // with "!".
                throw new ArgumentOutOfRangeException("Could not find OAuth app for " + serverURL+"!" + database);
            }

            return AuthenticationRequest.FromOAuthConfig(reqDetails, endpointType);
        }
    }
}
