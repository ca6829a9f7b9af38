/*
 * Authenticates requests that arrive outside the normal sign-in flow and records the result in
 * session state. The constructor passes the base page its settings. The static helpers read
 * request headers to choose a path: an API token with an impersonation header, a JWT, a redirect
 * to a login endpoint, or an IdentityProviderUser built from the current ClaimsPrincipal. The user
 * goes into Session["IdentityProviderUser"], and the token and JWT paths also set
 * Session["SQLIdentity"]. HandleSchedulerLogin accepts an encrypted request naming this machine, a
 * recent tick count and a shared secret, and then sets a forms auth cookie.
 */
namespace SolreNix.WebForm
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Microsoft.IdentityModel.Protocols.OpenIdConnect;
    using TalmeVio;
    using TalmeVio.Identity;
    using TalmeVio.Json;
    using TalmeVio.Repository;
    using TalmeVio.Security.Cryptography;
    using TalmeVio.Web;
    using TalmeVio.Web.Auth;
    using TalmeVio.Web.Core;
    using TalmeVio.Web.Licensing;
    using TalmeVio.Web.Security;
    using TalmeVio.Web.Site;
    using TalmeVio.Web.Site.WebControls;
    using Path = TalmeVio.Web.Path;
    using System.Net.Http;
    using System.Runtime.Caching;
    using static TalmeVio.Web.Core.AppSettings;
    using TalmeVio.Web.Site.Extensions;

    /// <summary>
    /// Page for handling authentication requests from external systems
    /// </summary>
    public partial class Auth : AuthPageBase
    {
        /// <summary>
        /// Header presence is tested case-insensitively against these names.
        /// </summary>
        public static string HeaderToken = "x-api-token";
        public static string HeaderImpersonate = "impersonate";

        public Auth()
            : base(
                  AppSettings.SQLRepositoryConnectionString, // SQL Repository instance to use for providing the user with objects for which they do not have permission
                  AppSettings.AuthServicePostBack, // URL of this page
                  AppSettings.AuthValidationProc, // SQL proc to call to validate access
                  AppSettings.AuthServiceEndPoint, // End-point to call on the auth server
                  AppSettings.AuthCertificatePassword, // Certificate information
                  AppSettings.AuthServiceTokenTimeout, // Token timeout for auth server
                  AppSettings.AuthServiceDebug, // Debug default for the auth server
                  AppSettings.AuthOverrideEntityID, // Request qualifier for identity provider
                  AppSettings.AuthEffectiveUserClaim, // Effective user name
                  AppSettings.AuthSQLContextClaim, // Client identity
                  AppSettings.FallbackEffectiveUserName,
                  AppSettings.AuthAllowProviderInitiatedSignIn,
                  AppSettings.AuthProcIdentityClaim
                  )
        {
        }

        /// <summary>
        /// Return the application URL
        /// </summary>
        /// <returns>the application URL</returns>
        protected override string GetApplicationUrl()
        {
            return Path.GetApplicationUrl(this.Request);
        }

        /// <summary>
        /// Returns null when the token header is absent. Otherwise the path must begin with /api/
        /// or /solrenix/api/ and the header must equal the configured ImpersonationApiToken, and
        /// the impersonate header is returned, null if missing. Any failure sets status 403, ends
        /// the response and rethrows.
        /// </summary>
        public static string CheckAppServiceImpersonation()
        {
            try
            {
                var requestHeaders = System.Web.HttpContext.Current.Request.Headers;
                if (!requestHeaders.AllKeys.Contains(Auth.HeaderToken, StringComparer.InvariantCultureIgnoreCase))
                {
                    return null;
                }
                if (requestHeaders.AllKeys.Contains(Auth.HeaderToken, StringComparer.InvariantCultureIgnoreCase))
                {
                    var requestPath = System.Web.HttpContext.Current.Request.Url;
                    // The comparison ignores case, so /SolreNix/API/run passes while /WebForm/x
                    // throws "Invalid Path".
                    if (!requestPath.AbsolutePath.StartsWith("/api/", StringComparison.InvariantCultureIgnoreCase)
                        && !requestPath.AbsolutePath.StartsWith("/solrenix/api/", StringComparison.InvariantCultureIgnoreCase))
                    {
                        throw new Exception("Invalid Path");
                    }
                }
                var requestToken = requestHeaders[Auth.HeaderToken];
                var impersonate = requestHeaders[Auth.HeaderImpersonate];
                var expectedToken = AppSettings.Lordanor.ImpersonationApiToken;
                // An empty or unset configured token rejects every request, so impersonation works
                // only once a token is configured.
                if (string.IsNullOrEmpty(expectedToken) || string.IsNullOrEmpty(requestToken) || expectedToken != requestToken)
                {
                    throw new Exception("Invalid token - Unauthorised");
                }
                return impersonate;
            }
            catch(Exception ex)
            {
                System.Web.HttpContext.Current.Response.StatusCode = 403;
                System.Web.HttpContext.Current.Response.End();
                throw ex;
            }
        }

        /// <summary>
        /// The token is validated first on every call. A user already in session is then returned
        /// unchanged, whatever the impersonate header says. Otherwise every name field of the new
        /// user is set to the impersonated name, with MemberOf "~", and both it and a
        /// RepositoryIdentity for that name are stored in session.
        /// </summary>
        public static IdentityProviderUser HandleAppServiceImpersonation(string RepoConnString)
        {
            var impersonationRequest = CheckAppServiceImpersonation();
            var identityProviderUser = System.Web.HttpContext.Current?.Session?["IdentityProviderUser"] as IdentityProviderUser;
            if (identityProviderUser != null)
            {
                return identityProviderUser;
            }
            identityProviderUser = new IdentityProviderUser
            {
                EffectiveUser = impersonationRequest,
                UserName = impersonationRequest,
                Email = impersonationRequest,
                DisplayName = impersonationRequest,
                MemberOf = "~"
            };
            System.Web.HttpContext.Current.Session["IdentityProviderUser"] = identityProviderUser;
            var repIdentity = new RepositoryIdentity(TalmeVio.Web.Security.Identity.GetCurrentIdentity(), impersonationRequest);
            System.Web.HttpContext.Current.Session["SQLIdentity"] = repIdentity;
            return identityProviderUser;
        }

        /// <summary>
        /// Returns the session's user if one is stored. Otherwise it needs a registered
        /// JwtTokenValidator, and throws without one. With a token on the request,
        /// CheckAndUpdateToken yields the user, and the SQL identity uses EffectiveUser, falling
        /// back to UserName.
        /// </summary>
        public static IdentityProviderUser HandleAppServiceJwtLogin(System.Web.HttpContext httpCtx)
        {
            if (httpCtx != null)
            {
                if (httpCtx.Session?["IdentityProviderUser"] != null)
                {
                    return httpCtx?.Session?["IdentityProviderUser"] as IdentityProviderUser;
                }
            }
            if (ServiceProvider.Current.TryGetInstance<JwtTokenValidator>(out var jwtValidator))
            {
                if (httpCtx != null && jwtValidator.DoesRequestHaveToken(httpCtx.Request))
                {
                    var impersonateUser = jwtValidator.CheckAndUpdateToken(httpCtx.Request);
                    var repIdentity = new RepositoryIdentity(TalmeVio.Web.Security.Identity.GetCurrentIdentity(), impersonateUser.EffectiveUser ?? impersonateUser.UserName);
                    System.Web.HttpContext.Current.Session["SQLIdentity"] = repIdentity;
                    return impersonateUser;
                }
                // Redirect to log-in page instead of returning False since the user will need to get an access token
                return null;
            }
            else
            {
                throw new Exception("No JWT vaildator has been registered");
            }
        }

        /// <summary>
        /// Returns true once a user is established. With AppServiceAllowAnonymous on, a request
        /// carrying both the token and impersonate headers goes to impersonation. A request without
        /// X-MS-CLIENT-PRINCIPAL-NAME tries JWT if allowed, and otherwise is redirected to login
        /// and gets false. Requests with that header, or all requests when the setting is off, fall
        /// through to building the user from ClaimsPrincipal.Current.
        /// </summary>
        public static bool HandleAppServiceLogin(String RepoConnString, TalmeVio.Web.Security.UserData user = null, string userClaim = null)
        {
            var logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            logger.Verbose($"In {nameof(HandleAppServiceLogin)}");

            var requestHeaders = System.Web.HttpContext.Current.Request.Headers;
            if (AppSettings.AppServiceAllowAnonymous)
            {
                // Both headers must be present; a token header alone goes on to the principal-name
                // check below.
                if (requestHeaders.AllKeys.Contains(Auth.HeaderToken, StringComparer.InvariantCultureIgnoreCase) && requestHeaders.AllKeys.Contains(Auth.HeaderImpersonate, StringComparer.InvariantCultureIgnoreCase))
                {
                    return (HandleAppServiceImpersonation(RepoConnString) != null);
                }
                else if (!requestHeaders.AllKeys.Contains("X-MS-CLIENT-PRINCIPAL-NAME"))
                {
                    if (AppSettings.AppServiceAllowJwtLogin)
                    {
                        try
                        {
                            if (HandleAppServiceJwtLogin(System.Web.HttpContext.Current) != null)
                            {
                                return true;
                            }
                        }
                        catch (Exception ex) when (ex.FindException<HttpRequestExceptionWithDetails>()?.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // A 401 anywhere in the exception chain is only logged, and control
                            // drops to the login redirect below.
                            logger.Warning(ex, "Unauthorized user, redirecting to log in.");
                        }
                        catch (Exception ex)
                        {
                            // Any other JWT failure writes the error, ends the response and
                            // abandons the session instead of redirecting.
                            ExceptionHandler.LogAndWriteError(ex, System.Web.HttpContext.Current.Response);
                            System.Web.HttpContext.Current.Response.End();
                            System.Web.HttpContext.Current.Session.Abandon();
                            return false;
                        }
                    }
                    string endpoint;
                    if (AppSettings.EnableDorriliaEmbedding)
                    {
                        // Setting Path replaces any path in ApplicationUrl, so the endpoint is
                        // /auth/prelogin at the host root, with the whole ApplicationUrl
                        // data-escaped as the service value.
                        endpoint = new UriBuilder(AppSettings.ApplicationUrl)
                        {
                            Path = "/auth/prelogin",
                            Query = "service=" + Uri.EscapeDataString(AppSettings.ApplicationUrl)
                        }.Uri.ToString();
                    }
                    else
                    {
                        // The current URL is data-escaped into ret, then the whole post-login URL
                        // is URI-escaped as post_login_redirect_uri, so the original address
                        // travels through sign-in to AuthPostLogin.aspx.
                        endpoint = "/.auth/login/aad?post_login_redirect_uri=" + Uri.EscapeUriString(AppSettings.ApplicationUrl + "/WebForm/AuthPostLogin.aspx?ret=" + Uri.EscapeDataString(System.Web.HttpContext.Current.Request.Url?.ToString() ?? string.Empty));
                    }
                    System.Web.HttpContext.Current.Response.Redirect(endpoint);
                    System.Web.HttpContext.Current.Response.End();
                    System.Web.HttpContext.Current.Session.Abandon();
                    return false;
                }
            }
            var identity = new IdentityProviderUser();
            var current = System.Security.Claims.ClaimsPrincipal.Current;

            // Without userClaim the principal's Identity.Name is used; with one, the first claim
            // of that type, or null if there is none.
            var userNameClaim = string.IsNullOrEmpty(userClaim) ? current.Identity.Name : current.Claims.FirstOrDefault(c => c.Type == userClaim)?.Value;
            logger.Information($"Current ClaimsPrincipal: {userNameClaim}");
            // Log to see the available Claims
            logger.Information($"Available claims: {current.Claims.Select(c => $"{c.Type}={c.Value}").Join(" ")}");

            // Only a claim typed exactly "name" supplies the display name; otherwise the user name
            // is shown.
            identity.DisplayName = (current.Claims.FirstOrDefault(c => c.Type == "name"))?.Value ?? userNameClaim;

            identity.Email = identity.UserName = userNameClaim;

            // Suffix matching finds both short "email" types and longer types ending in
            // "emailaddress", and the first match wins. It replaces Email, and fills UserName only
            // when the name claim was empty.
            System.Security.Claims.Claim emailClaim = current.Claims.FirstOrDefault(c => c.Type.EndsWith("email") || c.Type.EndsWith("emailaddress"));
            if (emailClaim != null)
            {
                identity.Email = emailClaim.Value;
                if (string.IsNullOrEmpty(identity.UserName))
                {
                    identity.UserName = emailClaim.Value;
                }
            }

            List<string> memberOf = new List<string>();
            // Group claims are merged without duplicates in first-seen order.
            foreach (System.Security.Claims.Claim claim in current.FindAll(c => c.Type.EndsWith("groups") || c.Type.EndsWith("member_of") || c.Type.EndsWith("memberof")))
            {
                if (!memberOf.Contains(claim.Value))
                {
                    memberOf.Add(claim.Value);
                }
            }
            if (!memberOf.Contains("S-1-5-11"))
            {
                // This is a fixed sid, that states an NT_AUTHORITY\Authenticated Users
                // So that we can use it to know that a user has been logged in.
                memberOf.Add("S-1-5-11");
            }
            // Example: groups claims "A" and "B" give MemberOf "A~B~S-1-5-11".
            identity.MemberOf = string.Join("~", memberOf);

            logger.Information($"User:{identity.UserName}");
            logger.Information($"Display Name:{identity.DisplayName}");
            logger.Information($"Memberof:{identity.MemberOf}");

            // A caller-supplied UserData is filled from the same identity that is stored in
            // session.
            user?.Populate(identity);

            System.Web.HttpContext.Current.Session["IdentityProviderUser"] = identity;
            return true;
        }

        public override void HandleSchedulerLogin()
        {
            // The decrypted text is split on ';' into machine name, tick count and secret. Fewer
            // than three parts throws on indexing, and a non-numeric second part throws in
            // int.Parse.
            string[] parts = StringCipher.DecryptWithRandomness(Request["schedulerequest"]).Split(';');

            int requestTime = int.Parse(parts[1]);

            // TickCount wraps in 24 days so the following might not do exactly what you think it does
            int timeNow = Environment.TickCount;

            // Accepts a request only within 60000 ms after its TickCount on this machine. With
            // requestTime 1,000,000, a timeNow from 1,000,000 to 1,060,000 passes, and 1,060,001
            // fails.
            if (parts[0] == Environment.MachineName && timeNow >= requestTime && timeNow <= requestTime + 60000 && parts[2] == AppSettings.AuthSchedulerSecret)
            {
                TalmeVio.Web.Site.WebControls.Session.SetSchedulerIdentity(System.Web.HttpContext.Current);
                // The cookie is non-persistent and always carries the fixed name
                // talmevioscheduler.
                System.Web.Security.FormsAuthentication.SetAuthCookie("talmevioscheduler", false);
            }
            else
            {
                Response.StatusCode = 401;
                throw new Exception("Invalid scheduler request");
            }
        }
    }
}
