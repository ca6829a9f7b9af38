/*
 * Acquires OAuth access tokens through MSAL and through direct form posts to token endpoints, with
 * subclasses supplying the client ID, secret, redirect URI and the app used for silent calls. The
 * MSAL paths build an AuthenticationRequest, create a public or confidential client application
 * from it, pick a cached account and run the async MSAL call on the thread pool while the caller
 * blocks, returning null when the result's tenant differs from the one requested. The _lordanor
 * methods keep their last result in a field and reuse it until five minutes before expiry, then
 * try a silent and, if allowed, an interactive MSAL call. The raw OAuth helpers assemble form
 * content for authorization-code, refresh, client-secret and signed-assertion grants, post it to
 * the request's Authority and parse the JSON reply, turning an error body into an exception.
 * Authorization URLs carrying state, nonce and an optional PKCE challenge are built for the code
 * flow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Identity.Client;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using TalmeVio.Logging;
using TalmeVio.Security.Cryptography;

namespace TalmeVio.Identity
{
    /// <summary>
    /// Subclasses provide the client identity and the silent-acquire app; the instance holds the
    /// logger, HTTP client, key reader and the two cached AuthenticationResult fields.
    /// </summary>
    public abstract class ActiveDirectoryAuthentication
    {
        protected TalmeVioLogger _logger;

        protected const string _lordanorClientID = "YOUR_LORDANOR_CLIENT_ID";
        protected const string _lordanorTenantID = "YOUR_LORDANOR_TENANT_ID";
        /// <summary>
        /// Passed unchanged to MSAL by GetLordanorAccessTokenSilent and
        /// GetLordanorAccessTokenInteractive.
        /// </summary>
        protected string[] _lordanorScopes = new string[]
        {
            "api://YOUR_LORDANOR_CLIENT_ID/ApiAccess",
            "user.read",
        };
        protected const string _lordanorRedirectUri = "https://login.live.com/oauth20_desktop.srf";

        /// <summary>
        /// The last Lordanor result is kept per instance and reused by GetAccessTokenAsync until it
        /// is near expiry.
        /// </summary>
        protected AuthenticationResult _lordanorLastToken;

        private const string _qlikClientID_EU = "YOUR_QLIK_EU_CLIENT_ID";
        private const string _qlikSecretID_EU = "YOUR_QLIK_EU_CLIENT_SECRET";

        private const string _qlikClientID_US = "YOUR_QLIK_US_CLIENT_ID";
        private const string _qlikSecretID_US = "YOUR_QLIK_US_CLIENT_SECRET";

        private const string _qlikClientID_SG = "YOUR_QLIK_SG_CLIENT_ID";
        private const string _qlikSecretID_SG = "YOUR_QLIK_SG_CLIENT_SECRET";

        private const string _qlikClientID_AP = "YOUR_QLIK_AP_CLIENT_ID";
        private const string _qlikSecretID_AP = "YOUR_QLIK_AP_CLIENT_SECRET";

        /// <summary>
        /// Used only as a value; no method shown here reads it.
        /// </summary>
        protected const string _qlikRedirectUri = "https://login.example/getqliktoken.html";

        protected string[] _qlikScopes = new string[]
        {
            "user_default"
        };
        /// <summary>
        /// Set to null by ClearQlikTokens; no shown method assigns it a result.
        /// </summary>
        protected AuthenticationResult _qlikLastToken;

        public enum EndpointTypes { Authorize, Token }

        /// <summary>
        /// CreateAuthRequest copies these three into each request it builds; GetQlikAccessToken
        /// builds its own request from GetQlikClientInfo instead.
        /// </summary>
        protected abstract string ClientID { get; }
        protected abstract string ClientSecret { get; }
        protected abstract string RedirectUri { get; }

        /// <summary>
        /// Used by the account-based silent path and by ClearTokens(authRequest); when it returns a
        /// confidential app and no cached account matches, the silent path switches to a
        /// client-credentials call.
        /// </summary>
        protected abstract IClientApplicationBase CreateAppForSilentAcquire(AuthenticationRequest authRequest);

        public abstract AuthenticationRequest GetBritevioAuthenticationRequest(object connection, EndpointTypes endpointType);

        /// <summary>
        /// With the default null, GetAccessTokenSilent(AuthenticationRequest) takes the
        /// account-based path; a non-empty override sends it to the on-behalf-of flow.
        /// </summary>
        protected virtual string UserAssertion => null;

        public virtual string OAuthDefaultRedirectUri => "https://login.example/SSOToken.html";

        private readonly HttpClient _httpClient;
        private readonly ISecurityKeyReader _keyReader;
        /// <summary>
        /// Both dependencies are optional so tests can inject them; otherwise a client from
        /// Net.GetHttpClient and a new SecurityKeyReader are used, while the logger always comes
        /// from ServiceProvider.Current.
        /// </summary>
        public ActiveDirectoryAuthentication(System.Net.Http.HttpClient httpClient = null, ISecurityKeyReader keyReader = null)
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            _httpClient = httpClient ?? Net.GetHttpClient(true, false);
            _keyReader = keyReader ?? new SecurityKeyReader();
        }

        /// <summary>
        /// Substituted whenever a caller passes a null authority to CreateAuthRequest or
        /// GetAccessTokenInteractive.
        /// </summary>
        public virtual string Authority => "https://login.microsoftonline.com/common/";
        /// <summary>
        /// Builds a public client for the interactive and GetAuthenticationResult paths; the second
        /// WithAuthority argument turns on authority validation, and a non-null Tenant overrides
        /// the tenant in the authority.
        /// </summary>
        protected IPublicClientApplication CreatePublicApp(AuthenticationRequest authRequest)
        {
            _logger.Debug("Call {caller} for {authRequest}", _logger.CallerName(), authRequest);

            var builder = PublicClientApplicationBuilder.Create(authRequest.ClientID)
                .WithAuthority(authRequest.Authority, true)
                .WithRedirectUri(authRequest.RedirectUri)
                .WithLegacyCacheCompatibility(false);
            // Checks only for null here, so an empty Tenant string still reaches WithTenantId.
            if (authRequest.Tenant != null)
            {
                builder = builder.WithTenantId(authRequest.Tenant);
            }
            var app = builder.Build();
            ConfigureApplication(app);
            return app;
        }

        /// <summary>
        /// Same shape as CreatePublicApp but adds the client secret; used for on-behalf-of and
        /// authorization-code exchanges.
        /// </summary>
        protected IConfidentialClientApplication CreateConfidentialApp(AuthenticationRequest authRequest)
        {
            _logger.Debug("Call {caller} for {authRequest}", _logger.CallerName(), authRequest);

            var builder = ConfidentialClientApplicationBuilder.Create(authRequest.ClientID)
                .WithClientSecret(authRequest.ClientSecret)
                .WithAuthority(authRequest.Authority, true)
                .WithRedirectUri(authRequest.RedirectUri)
                .WithLegacyCacheCompatibility(false);
            if (authRequest.Tenant != null)
            {
                builder = builder.WithTenantId(authRequest.Tenant);
            }
            var app = builder.Build();
            ConfigureApplication(app);
            return app;

        }

        /// <summary>
        /// Returns the first cached account, narrowed to the requested home tenant when one is
        /// named; with several accounts and no tenant the choice depends on the order the cache
        /// returns them. Yields null when nothing matches.
        /// </summary>
        private async Task<IAccount> GetAccountAsync(IClientApplicationBase app, AuthenticationRequest authRequest)
        {
            var accounts = await app.GetAccountsAsync();

            if (!authRequest.Tenant.IsNullOrEmpty())
            {
                accounts = accounts.Where(acc => acc.HomeAccountId.TenantId == authRequest.Tenant);
            }
            var account = accounts.FirstOrDefault();
            _logger.Debug("Call {caller} for {authRequest} found {account}", _logger.CallerName(), authRequest, account);
            return account;
        }

        /// <summary>
        /// Any argument may be null; only authority gets a default. Client details and
        /// UserAssertion come from the overridable members, so every request from one instance
        /// carries the same identity.
        /// </summary>
        public AuthenticationRequest CreateAuthRequest(
            string authority = null,
            string resource = null,
            string[] scopes = null,
            string tenant = null)
        {
            authority = authority ?? Authority;
            _logger.Debug("Call {caller} for {name} {resource}", _logger.CallerName(), authority, resource);
            return new AuthenticationRequest
            {
                Authority = authority,
                ClientID = ClientID,
                ClientSecret = ClientSecret,
                RedirectUri = RedirectUri,
                UserAssertion = UserAssertion,
                Resource = resource,
                Scopes = scopes,
                Tenant = tenant
            };
        }

        public string GetAccessTokenSilent(string resource, string[] scopes, string tenant = null)
        {
            return GetAccessTokenSilentWithAuthority(Authority, resource, scopes, tenant);
        }

        /// <summary>
        /// Lets GetAccessTokenSilent pass the default Authority while sharing one request-building
        /// path.
        /// </summary>
        private string GetAccessTokenSilentWithAuthority(string authority, string resource, string[] scopes, string tenant = null)
        {
            var req = CreateAuthRequest(authority, resource, scopes, tenant);
            return GetAccessTokenSilent(req);
        }

        /// <summary>
        /// Chooses on-behalf-of when the request carries a user assertion, otherwise the
        /// cached-account flow; both return null on a tenant mismatch.
        /// </summary>
        public virtual string GetAccessTokenSilent(AuthenticationRequest authRequest)
        {
            if (!string.IsNullOrEmpty(authRequest.UserAssertion))
            {
                return GetAccessTokenSilentWithUserAssertion(authRequest);
            }

            return GetAccessTokenSilentWithUserIdentifier(authRequest);
        }

        /// <summary>
        /// Exchanges the incoming user assertion for a token for the requested scopes using the
        /// confidential app; an MSAL failure surfaces from t.Result wrapped in an
        /// AggregateException.
        /// </summary>
        private string GetAccessTokenSilentWithUserAssertion(AuthenticationRequest authRequest)
        {
            _logger.Debug("Call {caller} for {authRequest}", _logger.CallerName(), authRequest);

            var app = CreateConfidentialApp(authRequest);

            // Running the async call inside Task.Run and then waiting keeps its continuations off
            // the caller's synchronization context, so blocking here does not deadlock a UI
            // thread; the same pattern repeats in the other synchronous methods.
            var t = Task.Run(async () =>
            {
                return await app.AcquireTokenOnBehalfOf(authRequest.GetScopes(), new UserAssertion(authRequest.UserAssertion))
                    .ExecuteAsync();
            });

            t.Wait();

            var result = t.Result;

            // A token for the wrong tenant is discarded rather than returned, so callers must
            // treat null as failure.
            if (!CheckTenant(result, authRequest))
            {
                return null;
            }

            _logger.Debug("Token retrieved in {caller} {authResult}", _logger.CallerName(), AuthResult.Create(result));

            return result.AccessToken;

        }

        private string GetAccessTokenSilentWithUserIdentifier(AuthenticationRequest authRequest)
        {
            return GetAuthenticationResultSilentWithUserIdentifier(authRequest)?.AccessToken;
        }

        /// <summary>
        /// Internal and virtual so the account-based silent lookup can be overridden; returns the
        /// full result rather than only the access token.
        /// </summary>
        internal virtual AuthenticationResult GetAuthenticationResultSilentWithUserIdentifier(AuthenticationRequest authRequest)
        {
            _logger.Debug("Call {caller} for {authRequest}", _logger.CallerName(), authRequest);
            var app = CreateAppForSilentAcquire(authRequest);
            var t = Task.Run(async () =>
            {
                IAccount account = await GetAccountAsync(app, authRequest);
                // Only a confidential app can fall back to an app-only token when no user account
                // is cached; a public app goes on to AcquireTokenSilent with a null account.
                if (account == null && app is IConfidentialClientApplication confidApp)
                {
                    _logger.Debug("In {caller}, uid not found. Attempting no-user flow", _logger.CallerName());
                    return await confidApp.AcquireTokenForClient(authRequest.GetScopes())
                    .ExecuteAsync();
                }
                _logger.Debug("In {caller}, uid found {uid}", _logger.CallerName(), account?.Username);
                return await app.AcquireTokenSilent(authRequest.GetScopes(), account).ExecuteAsync();
            });
            t.Wait();

            var result = t.Result;

            if (!CheckTenant(result, authRequest))
            {
                return null;
            }

            _logger.Debug("Token retrieved in {caller} {authResult}", _logger.CallerName(), AuthResult.Create(result));

            return result;
        }

        /// <summary>
        /// Convenience overload; forceLogin adds Prompt.ForceLogin so the user must sign in even
        /// with a live session.
        /// </summary>
        public string GetAccessTokenInteractive(
                                    string authority = null,
                                    string[] scopes = null,
                                    string resource = null,
                                    string tenant = null,
                                    bool forceLogin = false)
        {
            authority = authority ?? Authority;
            var req = CreateAuthRequest(authority, resource, scopes, tenant);
            return GetAccessTokenInteractive(req, forceLogin);
        }

        public string GetAccessTokenInteractive(AuthenticationRequest authRequest, bool forceLogin = false)
        {
            return GetAuthenticationResultInteractive(authRequest, forceLogin)?.AccessToken;
        }

        /// <summary>
        /// Always uses a public client because interactive sign-in needs a browser or system
        /// prompt; the tenant check runs after the user has signed in.
        /// </summary>
        private AuthenticationResult GetAuthenticationResultInteractive(AuthenticationRequest authRequest, bool forceLogin = false)
        {
            _logger.Debug("Call {caller} for {authRequest}, force {forceLogin}", _logger.CallerName(), authRequest, forceLogin);

            var app = CreatePublicApp(authRequest);

            var t = Task.Run(async () =>
            {
                var builder = app.AcquireTokenInteractive(authRequest.GetScopes());
                if (forceLogin)
                {
                    builder = builder.WithPrompt(Prompt.ForceLogin);
                }

                return await builder.ExecuteAsync();
            });

            t.Wait();

            var result = t.Result;

            if (!CheckTenant(result, authRequest))
            {
                return null;
            }

            _logger.Debug("Token retrieved in {caller} {authResult}", _logger.CallerName(), AuthResult.Create(result));

            return result;
        }

        /// <summary>
        /// Passes any result when no tenant was requested; otherwise the result's TenantId must
        /// equal the requested string exactly. Example: requested "abc", result "ABC" fails, and
        /// the caller returns null.
        /// </summary>
        private bool CheckTenant(AuthenticationResult authResult, AuthenticationRequest authRequest)
        {
            if (!authRequest.Tenant.IsNullOrEmpty() && authResult.TenantId != authRequest.Tenant)
            {
                _logger.Debug("Token requested for {requestTenant} but found {resultTenant}", authRequest.Tenant, authResult.TenantId);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Redeems an authorization code against the default Authority with no tenant filter.
        /// </summary>
        public string GetAccessToken(string authorizationCode, string resource, string[] scopes)
        {
            var req = CreateAuthRequest(Authority, resource, scopes, null);
            return GetAccessToken(req, authorizationCode);
        }


        /// <summary>
        /// Unlike the other MSAL paths, no tenant check is applied to the redeemed token.
        /// </summary>
        public string GetAccessToken(AuthenticationRequest authRequest, string authorizationCode)
        {
            _logger.Debug("Call {caller} for {authRequest}", _logger.CallerName(), authRequest);

            var app = CreateConfidentialApp(authRequest);

            var t = Task.Run(async () =>
            {

                return await app.AcquireTokenByAuthorizationCode(authRequest.GetScopes(), authorizationCode)
                    .ExecuteAsync();
            });

            t.Wait();

            AuthenticationResult result = t.Result;

            _logger.Debug("Token retrieved in {caller} {authResult}", _logger.CallerName(), AuthResult.Create(result));

            return result.AccessToken;

        }

        /// <summary>
        /// Only the Lordanor result is cleared here. The MSAL account cache and the Qlik result are
        /// left alone.
        /// </summary>
        public virtual void ClearTokens()
        {
            _lordanorLastToken = null;
        }

        /// <summary>
        /// The removal runs on a Task.Run that is not awaited, so this method returns before the
        /// account is removed; any failure is logged and swallowed rather than thrown.
        /// </summary>
        public void ClearTokens(AuthenticationRequest authRequest)
        {
            _logger.Debug("Call {caller} for {authRequest}", _logger.CallerName(), authRequest);

            var app = CreateAppForSilentAcquire(authRequest);

            Task.Run(async () =>
            {
                try
                {
                    var account = await GetAccountAsync(app, authRequest);

                    if (account != null)
                    {
                        await app.RemoveAsync(account);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "{caller} failed for {authRequest}", _logger.CallerName(), authRequest);
                }
            });

        }

        /// <summary>
        /// Tries a silent acquire first and falls back to interactive only when the request allows
        /// it and the failure is one that needs user interaction.
        /// </summary>
        public AuthenticationResult GetAuthenticationResult(AuthenticationRequest authRequest)
        {
            _logger.Debug("Call {caller} for {authRequest}", _logger.CallerName(), authRequest);

            var app = CreatePublicApp(authRequest);

            try
            {
                // Throwing an exception carrying the same error code that the catch block accepts
                // lets a request with TrySilent false go straight to the interactive branch.
                if (!authRequest.TrySilent)
                {
                    throw new MsalClientException("failed_to_acquire_token_silently_from_broker");
                }

                // Reading .Result wraps failures in an AggregateException, which is why the catch
                // looks the MsalException up with FindException instead of catching it by type.
                var silentResult = Task.Run(async () =>
                {
                    var account = await GetAccountAsync(app, authRequest);
                    return await app.AcquireTokenSilent(authRequest.GetScopes(), account).ExecuteAsync();
                }).Result;

                _logger.Debug("Token retrieved in {caller} using AcquireTokenSilent {authResult}", _logger.CallerName(), AuthResult.Create(silentResult));

                return silentResult;
            }
            catch (Exception ex)
            {
                // With TryInteractive false every failure, including the TrySilent short-circuit,
                // is rethrown unchanged.
                if (!authRequest.TryInteractive)
                {
                    throw;
                }

                var msalEx = ex.FindException<MsalException>(null);
                if (msalEx == null)
                {
                    throw;
                }

                // Only MsalUiRequiredException or the broker error code justify prompting; any
                // other MSAL error is thrown directly.
                if (!(msalEx is MsalUiRequiredException) && msalEx.ErrorCode != "failed_to_acquire_token_silently_from_broker")
                {
                    throw msalEx;
                }

                try
                {
                    var t = Task.Run(async () =>
                    {
                        return await app.AcquireTokenInteractive(authRequest.GetScopes()).ExecuteAsync();
                    });

                    t.Wait();

                    var interactiveResult = t.Result;

                    _logger.Debug("Token retrieved in {caller} using AcquireTokenInteractive {authResult}", _logger.CallerName(), AuthResult.Create(interactiveResult));

                    return interactiveResult;
                }
                catch (Exception interactiveEx)
                {
                    // The inner MsalException is thrown in place of the wrapper so callers can
                    // catch it by type.
                    var interactiveMsalEx = interactiveEx.FindException<MsalException>(null);
                    if (interactiveMsalEx != null)
                    {
                        throw interactiveMsalEx;
                    }
                    throw;
                }
            }
        }


        public static IEnumerable<string> GetScopeStringsForResource(string resource, params string[] scopes)
        {
            if (Guid.TryParse(resource, out var resourceId))
            {
                // Resource is a tenancy ID so scope is <id>/<scope>
                return scopes.Select(scope => $"{resourceId}/{scope.TrimStart('/')}");
            }
            else
            {
                // Resource is probably url, so scope is just <url>/<scope>
                var resourceUrl = resource.TrimEnd('/');
                return scopes.Select(scope => $"{resourceUrl}/{scope.TrimStart('/')}");
            }
        }

        /// <summary>
        /// Chooses the client pair from the host's third label from the right when the host has
        /// more than three labels.
        /// </summary>
        public static (string clientId, string secretId) GetQlikClientInfo(Uri uri)
        {
            var hostParts = uri.Host.Split('.');
            // Example: "tenant.eu.example.org" splits into four labels, so env is "eu";
            // "tenant.example.org" has three labels, env stays null and the US pair is returned.
            string env = hostParts.Length > 3 ? hostParts[hostParts.Length - 3] : null;
            switch (env?.ToLowerInvariant())
            {
                case "ap":
                    return (_qlikClientID_AP, _qlikSecretID_AP);
                case "eu":
                    return (_qlikClientID_EU, _qlikSecretID_EU);
                case "sg":
                    return (_qlikClientID_SG, _qlikSecretID_SG);
                case "us":
                // Unrecognised labels and a null env share the US pair.
                default:
                    return (_qlikClientID_US, _qlikSecretID_US);
            }
        }

        public virtual Task ClearLordanorTokens()
        {
            _lordanorLastToken = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Never prompts; fails when no cached token or account can be used.
        /// </summary>
        public string GetLordanorAccessTokenSilent()
        {
            return GetAccessToken(_lordanorClientID, _lordanorTenantID, _lordanorRedirectUri, _lordanorScopes, ref _lordanorLastToken, false, false);
        }

        /// <summary>
        /// Shares _lordanorLastToken with the silent variant, so a token obtained interactively is
        /// reused by later silent calls.
        /// </summary>
        public string GetLordanorAccessTokenInteractive(bool forcePrompt)
        {
            return GetAccessToken(_lordanorClientID, _lordanorTenantID, _lordanorRedirectUri, _lordanorScopes, ref _lordanorLastToken, true, forcePrompt);
        }

        public virtual Task ClearQlikTokens()
        {
            _qlikLastToken = null;
            return Task.CompletedTask;
        }

        public string GetQlikAccessTokenSilent()
        {
            return null;
        }

        public string GetQlikAccessTokenInteractive(bool forcePrompt)
        {
            return null;
        }

        /// <summary>
        /// Wraps GetAccessTokenAsync for synchronous callers and writes the new result back through
        /// the ref parameter, which updates the caller's cache field.
        /// </summary>
        private string GetAccessToken(string client, string tenant, string redirectUri, string[] scopes, ref AuthenticationResult existingToken, bool interactive, bool forcePrompt)
        {
            _logger.Debug("Call {caller} for {client}, {tenant}, {redirectUri}, {scopes}", _logger.CallerName(), client, tenant, redirectUri, scopes);

            // A ref parameter cannot be captured inside a lambda, so its current value is copied
            // to a local first.
            var token = existingToken;
            var t = Task.Run(async () =>
            {

                return await GetAccessTokenAsync(client, tenant, redirectUri, scopes, token, interactive, forcePrompt);
            });

            t.Wait();

            // Even a reused cached result is assigned back, so the field always holds the latest
            // result after a successful call.
            existingToken = t.Result;

            _logger.Debug("Token retrieved in {caller} {authResult}", _logger.CallerName(), AuthResult.Create(existingToken));

            return existingToken.AccessToken;
        }

        /// <summary>
        /// Order: reuse the cached result if still fresh, else try silent with the first cached
        /// account, else prompt if interactive is set.
        /// </summary>
        private async Task<AuthenticationResult> GetAccessTokenAsync(string client, string tenant, string redirectUri, string[] scopes, AuthenticationResult existingToken, bool interactive, bool forcePrompt)
        {
            _logger.Debug("Call {caller} for {client}, {tenant}, {redirectUri}, {scopes}", _logger.CallerName(), client, tenant, redirectUri, scopes);
            if (existingToken != null)
            {
                // Compares against local time plus five minutes. Example: at 10:00 a token
                // expiring at 10:04 is refreshed, one expiring at 10:06 is reused.
                if (existingToken.ExpiresOn > DateTime.Now.AddMinutes(5))
                {
                    _logger.Debug("Existing token retrieved in {caller} {authResult}", _logger.CallerName(), AuthResult.Create(existingToken));
                    return existingToken;
                }
            }


            // A new MSAL app is built on each call that misses the cache.
            var app = await CreateApp(client, tenant, redirectUri);
            AuthenticationResult result = null;

            var accounts = await app.GetAccountsAsync();
            var firstAccount = accounts.FirstOrDefault();
            _logger.Debug("{caller} using account {account}", _logger.CallerName(), firstAccount);
            if (firstAccount != null)
            {
                // Try to acquire a new token using authority of the account
                try
                {
                    var silentResult = await app.AcquireTokenSilent(scopes, firstAccount).ExecuteAsync();
                    _logger.Debug("{caller} used AcquireTokenSilent {accessToken}", _logger.CallerName(), AuthResult.Create(silentResult));
                    result = silentResult;
                }
                catch
                {
                    // In non-interactive mode the silent failure is rethrown; in interactive mode
                    // it is swallowed so the prompt below can run.
                    if (!interactive)
                    {
                        throw;
                    }
                }

            }

            if (result == null)
            {
                // Reached in non-interactive mode only when no cached account exists.
                if (!interactive)
                {
                    throw new Exception("Could not acquire token silently, and not in interactive mode.");
                }
                var builder = app.AcquireTokenInteractive(scopes);
                if (forcePrompt)
                {
                    builder = builder.WithPrompt(Prompt.ForceLogin);
                }
                var interactResult = await builder.ExecuteAsync();

                _logger.Debug("{caller} used AcquireTokenInteractive {accessToken}", _logger.CallerName(), AuthResult.Create(interactResult));
                result = interactResult;
            }

            return result;

        }

        /// <summary>
        /// Async only so the ConfigureApplication hook can be awaited before the app is returned.
        /// </summary>
        protected async Task<IPublicClientApplication> CreateApp(string client, string tenant, string redirectUri)
        {
            _logger.Debug("Call {caller} for {client}, {tenant}, {redirectUri}", _logger.CallerName(), client, tenant, redirectUri);
            var builder = PublicClientApplicationBuilder.Create(client);
            // Only the exact Lordanor client and tenant pair gets the multi-organisation authority,
            // which ignores the tenant. Every other pair gets a tenant-specific public-cloud
            // authority.
            if (client == _lordanorClientID && tenant == _lordanorTenantID)
            {
                builder = builder.WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs, true);
            }
            else
            {
                builder = builder.WithAuthority(AzureCloudInstance.AzurePublic, tenant);
            }

            builder = builder.WithRedirectUri(redirectUri);

            var applicationBuilder = builder.Build();
            await ConfigureApplication(applicationBuilder);
            return applicationBuilder;
        }

        /// <summary>
        /// Extension point run on every app built here; the base does nothing.
        /// </summary>
        protected virtual Task ConfigureApplication(IClientApplicationBase app)
        {
            return Task.CompletedTask;
        }

        protected HttpClient HttpClient => _httpClient;

        /// <summary>
        /// Performs an authorization-code exchange against the server's oauth/token endpoint, with
        /// client details chosen by GetQlikClientInfo from the same server URL.
        /// </summary>
        public string GetQlikAccessToken(string serverUrl, string redirectUrl, string authorizationCode)
        {
            var url = serverUrl;
            if (!url.EndsWith("/")) { url += "/"; }
            url += "oauth/token";
            (string clientID, string clientSecret) = GetQlikClientInfo(new Uri(serverUrl));

            var req = new AuthenticationRequest
            {
                ClientID = clientID,
                ClientSecret = clientSecret,
                RedirectUri = redirectUrl,
                Authority = url,
                TryInteractive = false,
                TrySilent = true
            };

            var tokenInfo = GetOAuthToken(req, authorizationCode);
            return tokenInfo.AccessToken;
        }

        public string GetBritevioAccessTokenSilent()
        {
            return null;
        }
        public string GetDorriliaAccessTokenSilent()
        {
            return null;
        }

        /// <summary>
        /// Returns the necessary key/value pair to include TalmeVio client details in the header.
        /// If will return client_name if available. If it isn't, it returns client_id if allowed.
        /// </summary>
        private static KeyValuePair<string, string> GetClientForHeader(AuthenticationRequest req, bool allowClientName = true)
        {
            // Callers put this pair in the form body; RefreshOAuthToken passes false, so refresh
            // requests always send client_id.
            if (allowClientName && !req.ClientName.IsNullOrEmpty())
            {
                return new KeyValuePair<string, string>("client_name", req.ClientName);
            }
            else
            {
                return new KeyValuePair<string, string>("client_id", req.ClientID);
            }
        }
        /// <summary>
        /// Same choice as GetClientForHeader but as an escaped query fragment for the authorize
        /// URL; client_name wins whenever it is set.
        /// </summary>
        private static string GetClientForQuery(AuthenticationRequest req)
        {
            if (!req.ClientName.IsNullOrEmpty())
            {
                return $"client_name={EscapeDataString(req.ClientName)}";
            }
            else
            {
                return $"client_id={EscapeDataString(req.ClientID)}";
            }
        }
        /// <summary>
        /// Authorization-code grant; client_secret is sent only for confidential clients and
        /// code_verifier only when the PKCE overload of GetOAuthAuthorizeUrl produced one.
        /// </summary>
        public OAuthTokenInfo GetOAuthToken(AuthenticationRequest req, string authorizationCode, string codeVerifier = null)
        {
            _logger.Debug("Call {caller} for {req}", _logger.CallerName(), req);
            var formContent = new List<KeyValuePair<string, string>>{
                        new KeyValuePair<string, string>("grant_type", "authorization_code"),
                        new KeyValuePair<string, string>("redirect_uri", req.RedirectUri),
                        GetClientForHeader(req),
                        new KeyValuePair<string, string>("code", authorizationCode)
            };
            if (!req.ClientSecret.IsNullOrEmpty())
            {
                formContent.Add(new KeyValuePair<string, string>("client_secret", req.ClientSecret));
            }
            if (!codeVerifier.IsNullOrEmpty())
            {
                formContent.Add(new KeyValuePair<string, string>("code_verifier", codeVerifier));
            }
            return GetOAuthToken(req, formContent);
        }

        /// <summary>
        /// Client-credentials grant using the secret; the audience value is sent even when null.
        /// </summary>
        public OAuthTokenInfo GetOAuthTokenFromClientSecret(
                AuthenticationRequest req,
                string audience)
        {
            _logger.Debug("Call {caller} for {req}", _logger.CallerName(), req);
            var formContent = new List<KeyValuePair<string, string>>{
                        new KeyValuePair<string, string>("grant_type", "client_credentials"),
                        GetClientForHeader(req),
                        new KeyValuePair<string, string>("client_secret", req.ClientSecret),
                        new KeyValuePair<string, string>("audience", audience),
            };

            return GetOAuthToken(req, formContent);
        }

        /// <summary>
        /// Client-credentials grant that proves identity with a signed JWT instead of a secret;
        /// scope is a space-joined list and resource is added only when set.
        /// </summary>
        public OAuthTokenInfo GetOAuthTokenFromClientAssertion(
                AuthenticationRequest req,
                string keyFile,
                string keyId)
        {
            _logger.Debug("Call {caller} for {req}", _logger.CallerName(), req);
            var formContent = new List<KeyValuePair<string, string>>{
                        new KeyValuePair<string, string>("grant_type", "client_credentials"),
                        GetClientForHeader(req),
                        new KeyValuePair<string, string>("client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"),
            };
            if (req.Scopes?.Length > 0)
            {
                formContent.Add(new KeyValuePair<string, string>("scope", string.Join(" ", req.Scopes)));
            }
            if (req.Resource != null)
            {
                formContent.Add(new KeyValuePair<string, string>("resource", req.Resource));
            }
            var assertion = GenerateClientAssertion(req, keyFile, keyId);
            formContent.Add(new KeyValuePair<string, string>("client_assertion", assertion));

            return GetOAuthToken(req, formContent);
        }

        private string GenerateClientAssertion(
                AuthenticationRequest req,
                string keyFile,
                string keyId)
        {
            SecurityKey key = _keyReader.GetKey(keyFile);
            return GenerateClientAssertionToken(req, key, keyId);
        }

        /// <summary>
        /// Signs an RS256 JWT whose issuer and subject are the client ID and whose audience is
        /// req.Authority, the token endpoint the assertion is posted to.
        /// </summary>
        private string GenerateClientAssertionToken(
                AuthenticationRequest req,
                SecurityKey key,
                string keyId)
        {
            var signingCredentials = new SigningCredentials(key, "RS256");

            // A fresh GUID in jti makes each assertion unique; iat is the current Unix time in
            // seconds.
            var claims = new Claim[]
            {
                new Claim("sub", req.ClientID),
                new Claim("iat", DateTimeOffset.Now.ToUnixTimeSeconds().ToString()),
                new Claim("jti", Guid.NewGuid().ToString())
            };

            // Not-before is left null and expiry is one hour from local now.
            JwtSecurityToken tok = new JwtSecurityToken(
                    req.ClientID,
                    req.Authority,
                    claims,
                    null,
                    DateTime.Now.AddHours(1),
                    signingCredentials);
            // The kid header lets the server pick the matching public key; it is omitted when no
            // key ID is given.
            if (keyId != null)
            {
                tok.Header.Add("kid", keyId);
            }
            return new JwtSecurityTokenHandler().WriteToken(tok);
        }

        /// <summary>
        /// Refresh grant; returns whatever token info the server sends, including any new refresh
        /// token.
        /// </summary>
        public OAuthTokenInfo RefreshOAuthToken(AuthenticationRequest req, string refreshToken)
        {
            _logger.Debug("Call {caller} for {req}", _logger.CallerName(), req);
            var formContent = new List<KeyValuePair<string, string>>{
                        new KeyValuePair<string, string>("grant_type", "refresh_token"),
                        new KeyValuePair<string, string>("refresh_token", refreshToken),
                        GetClientForHeader(req, false),
            };

            if (!req.ClientSecret.IsNullOrEmpty())
            {
                formContent.Add(new KeyValuePair<string, string>("client_secret", req.ClientSecret));
            }
            return GetOAuthToken(req, formContent);
        }

        /// <summary>
        /// Shared sender for every form-based grant: POSTs form-urlencoded content to
        /// req.Authority, asks for JSON and deserializes it into OAuthTokenInfo.
        /// </summary>
        public OAuthTokenInfo GetOAuthToken(AuthenticationRequest req, IEnumerable<KeyValuePair<string, string>> formContent)
        {
            _logger.Debug("Call {caller} for {req}", _logger.CallerName(), req);

            using var msg = new HttpRequestMessage();
            msg.RequestUri = new Uri(req.Authority);

            var mime = "application/json";
            msg.Headers.Add("Accept", mime);
            msg.Headers.Add("Accept-Encoding", "gzip, deflate");
            Net.AddUserAgent(msg);

            // Extra per-request headers are added after the defaults, so a duplicate name adds a
            // second value rather than replacing the first.
            if (req.Headers != null)
            {
                foreach (var header in req.Headers)
                {
                    msg.Headers.Add(header.Key, header.Value);
                }
            }
            msg.Method = HttpMethod.Post;

            msg.Content = new FormUrlEncodedContent(
                    formContent
                    );
            OAuthTokenInfo tokenInfo;
            try
            {
                tokenInfo = Net.SendAndReturnFromJson<OAuthTokenInfo>(HttpClient, msg, null, _logger);
            }
            catch (HttpRequestExceptionWithDetails ex)
            {
                // The error body is parsed on a best-effort basis; an unparsable body is ignored
                // and the original exception is rethrown below.
                OAuthTokenInfo ti = null;
                try
                {
                    ti = JsonConvert.DeserializeObject<OAuthTokenInfo>(ex.Content);

                }
                catch { }

                // An OAuth error body becomes a message of the form "error - description", with
                // the HTTP exception kept as the inner exception.
                if (ti is not null && ti.Error is not null)
                {
                    throw new Exception(ti.Error + " - " + ti.ErrorDescription, ex);
                }

                throw;
            }
            _logger.Debug("{caller} got {accessToken}", _logger.CallerName(), tokenInfo);
            return tokenInfo;
        }

        private static string EscapeDataString(string s)
        {
            // Passes null through so the optional parameters can be skipped by string
            // concatenation.
            return s == null ? null : Uri.EscapeDataString(s);
        }
        /// <summary>
        /// Replaces any query already on the Authority with the built one; parameters whose value
        /// is null or empty add nothing, and state and nonce are returned so the caller can check
        /// them on the redirect.
        /// </summary>
        public string GetOAuthAuthorizeUrl(
            AuthenticationRequest request,
            string responseType,
            bool forcePrompt,
            out string state, out string nonce)
        {
            (state, nonce) = GetOAuthUrlParameters();

            var builder = new UriBuilder(request.Authority);

            // response_type always comes first, which lets the PKCE overload append further
            // parameters with a leading ampersand.
            builder.Query =
                "response_type=" + EscapeDataString(responseType)
                + $"&{GetClientForQuery(request)}"
                + "&redirect_uri=" + EscapeDataString(request.RedirectUri)
                + "&state=" + EscapeDataString(state)
                + "&nonce=" + EscapeDataString(nonce)
                + (request.Audience.IsNullOrEmpty() ? null : ("&audience=" + EscapeDataString(request.Audience)))
                + (request.Scopes == null ? null : ("&scope=" + EscapeDataString(string.Join(" ", request.Scopes))))
                + (forcePrompt ? "&prompt=login" : null);
            return builder.Uri.AbsoluteUri;
        }
        /// <summary>
        /// Adds a PKCE S256 challenge; the caller must keep codeVerifier and pass it to
        /// GetOAuthToken when redeeming the code.
        /// </summary>
        public string GetOAuthAuthorizeUrl(
                            AuthenticationRequest request,
                            string responseType,
                            bool forcePrompt,
                            out string state, out string nonce,
                            out string codeVerifier)
        {
            // Use the authorize info and add some PKCE
            var url = GetOAuthAuthorizeUrl(request, responseType, forcePrompt, out state, out nonce);
            (codeVerifier, string codeForUrl) = GetPublicCodeInfo();
            return url + "&code_challenge=" + EscapeDataString(codeForUrl) + "&code_challenge_method=S256";
        }
        /// <summary>
        /// Fresh random values per call; each authorize request should use its own pair.
        /// </summary>
        public (string state, string nonce) GetOAuthUrlParameters()
        {
            var state = StringCipher.GetRandomText(32);
            var nonce = StringCipher.GetRandomText(32);
            return (state, nonce);
        }

        /// <summary>
        /// The verifier is random text from StringCipher.GetRandomText(64); the challenge is the
        /// SHA-256 of its UTF-8 bytes in base64url form.
        /// </summary>
        public (string codeVerifier, string codeChallenge) GetPublicCodeInfo()
        {
            // Generate code_verifier as random text
            var codeVerifier = StringCipher.GetRandomText(64);

            // Create code_challenge with S256 method
            byte[] codeChallengeBytes;
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var codeVerifierBytes = System.Text.Encoding.UTF8.GetBytes(codeVerifier);
                codeChallengeBytes = sha256.ComputeHash(codeVerifierBytes);
            }
            // SHA-256 yields 32 bytes, which standard base64 writes as 44 characters ending in one
            // '='; the steps below turn that into 43 URL-safe characters.
            var codeChallenge = Convert.ToBase64String(codeChallengeBytes);

            codeChallenge = codeChallenge.TrimEnd('=');   // Remove any trailing '='s
            codeChallenge = codeChallenge.Replace('+', '-');  // 62nd char of encoding 
            codeChallenge = codeChallenge.Replace('/', '_');  // 63rd char of encoding 

            return (codeVerifier, codeChallenge);
        }
        protected static string cachefileName = "Microsoft.Identity.Client.tokens";

        /// <summary>
        /// Defers formatting to ToString so a debug log message only builds the summary when it is
        /// rendered.
        /// </summary>
        private class AuthResult
        {
            private readonly AuthenticationResult _result;

            private AuthResult(AuthenticationResult result)
            {
                _result = result;
            }

            /// <summary>
            /// Wrap authentication information to fit into debug logging 
            /// </summary>
            internal static AuthResult Create(AuthenticationResult result)
            {
                return new AuthResult(result);
            }
            public override string ToString()
            {
                // Writes account, tenant, token type and the scopes joined by hyphens; the scopes
                // collection must not be null.
                string account = _result.Account == null ? "[Empty Account]" : _result.Account.ToString();
                return account + ", " + _result.TenantId + ", " + _result.TokenType + ", " + string.Join("-", _result.Scopes);
            }
        }
    }
}
