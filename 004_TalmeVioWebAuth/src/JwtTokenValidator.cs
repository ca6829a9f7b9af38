/*
 * Checks a JWT posted in a form field against the configured authority's OpenID Connect discovery
 * document and turns its claims into an IdentityProviderUser. CheckAndUpdateToken reads the token
 * from the request and compares it with the ticket of the user already in session. Only when they
 * differ does it call ValidateToken and store the new user. ValidateToken fetches issuer and
 * signing keys through GetOidcConfig, then maps claims with FindClaim. The static
 * ConfigurationManager cache is shared by every instance and thread.
 */
using System;
using System.Web;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using TalmeVio;
using TalmeVio.Identity;
using TalmeVio.Logging;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.Auth
{
    public class JwtTokenValidator
    {
        protected TalmeVioLogger _logger;

        private static readonly ConcurrentDictionary<string, OpenIdConnectConfiguration> _Cache = new ConcurrentDictionary<string, OpenIdConnectConfiguration>();
        /// <summary>
        /// Keyed by discovery address, one manager per authority. The metadata and keys it fetches
        /// are reused across validations instead of being downloaded each time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>> _ConfigManagers = new ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>>();
        public JwtTokenValidator()
        {
            // Resolved from the service locator at construction, so ServiceProvider.Current must
            // already be set up when a validator is created.
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }

        private static OpenIdConnectConfiguration GetOidcConfig()
        {
            var oidcAddress = $"{AppSettings.AzureAuthorityUrl}/.well-known/openid-configuration";
            var configManager = _ConfigManagers.GetOrAdd(oidcAddress, (u) =>
            {
                return new ConfigurationManager<OpenIdConnectConfiguration>(u, new OpenIdConnectConfigurationRetriever());
            });
            // Blocks the calling thread until discovery completes; a fetch failure surfaces
            // wrapped in an AggregateException, which ValidateToken logs and rethrows.
            return configManager.GetConfigurationAsync(CancellationToken.None).Result;
        }

        public virtual bool DoesRequestHaveToken(HttpRequest request)
        {
            // Only the key's presence is checked, so a field posted with an empty value still
            // counts as having a token.
            return request.Form.AllKeys.Contains(AppSettings.AppServiceJwtField);
        }
        protected internal virtual string GetTokenFromRequest(HttpRequest request)
        {
            return request.Form[AppSettings.AppServiceJwtField];
        }
        public virtual IdentityProviderUser ValidateToken(string jwt)
        {
            try
            {
                var stsDiscoveryEndpoint = GetOidcConfig();
                // An authority URL ending in '/' is accepted both with and without the slash,
                // along with whatever issuer the discovery document states.
                var validIssuers = new[] { AppSettings.AzureAuthorityUrl ?? "", AppSettings.AzureAuthorityUrl.TrimEnd('/') ?? "", stsDiscoveryEndpoint.Issuer };
                var validAudiences = new[] { AppSettings.AppServiceJwtAudience, $"api://{ AppSettings.AppServiceJwtAudience }" };
                var tokenValidationParameters = new TokenValidationParameters
                {
                    ValidIssuers = validIssuers,
                    ValidAudiences = validAudiences,
                    IssuerSigningKeys = stsDiscoveryEndpoint.SigningKeys
                };

                var handler = new JwtSecurityTokenHandler();
                // Throws on a bad signature, issuer, audience or lifetime, so reaching the next
                // line means validatedToken is a JwtSecurityToken.
                handler.ValidateToken(jwt, tokenValidationParameters, out var validatedToken);
                var claims = ((JwtSecurityToken)validatedToken).Claims;

                // The list order is the priority: the first of these types present in the token
                // supplies the user name.
                var userNameClaims = new[] { "preferred_username", "unique_name", "upn", "email" };
                var useridentifier = FindClaim(claims, userNameClaims);
                // A configured GroupClaimType is a comma-separated list of claim types tried in
                // order; without it the built-in list is used.
                var memberofclaims = AppSettings.GroupClaimType.IsNullOrEmpty() ? new[] { "wids", "MemberOf", "member_of", "http://schemas.microsoft.com/ws/2008/06/identity/claims/groups", "groups" } : AppSettings.GroupClaimType.Split(',').ToArray();
                var memberofid = FindClaim(claims, memberofclaims);

                var user = new IdentityProviderUser();
                var effectiveUser = useridentifier;

                // The configured claim, when present and non-empty, replaces the user name as
                // EffectiveUser and SQLContext. Otherwise both fall back to the user name.
                if (!string.IsNullOrEmpty(AppSettings.AuthEffectiveUserClaim))
                {
                    var effectiveClaim = FindClaim(claims, new string[] { AppSettings.AuthEffectiveUserClaim });
                    effectiveUser = string.IsNullOrEmpty(effectiveClaim) ? useridentifier : effectiveClaim;
                }

                user.DisplayName = useridentifier;
                user.Email = user.UserName = useridentifier;
                user.MemberOf = memberofid;
                user.EffectiveUser = effectiveUser;
                user.SQLContext = effectiveUser;
                // The raw token is kept so CheckAndUpdateToken can tell whether a later request
                // carries the same token.
                user.Ticket = jwt;
                return user;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error validating JWT");
                throw ex;
            }
        }
        /// <summary>
        /// Tries each type in order and compares names case-insensitively. The first type with any
        /// match wins. One match returns its value and several are joined with "~", e.g. two groups
        /// claims "a" and "b" give "a~b". No match returns "".
        /// </summary>
        private static string FindClaim(IEnumerable<Claim> existingClaims, string[] memberofclaims)
        {
            foreach (var claim in memberofclaims)
            {
                var memberofclaim = existingClaims.Where(c => { return c.Type.ToLower() == claim.ToLower(); });
                if (memberofclaim.Any())
                {
                    if (memberofclaim.Count() == 1)
                        return memberofclaim.FirstOrDefault().Value;
                    return string.Join("~", memberofclaim.Select(c => { return c.Value; }));
                }
            }
            return "";
        }

        public IdentityProviderUser CheckAndUpdateToken(HttpRequest request)
        {
            var jwt = GetTokenFromRequest(request);
            return CheckAndUpdateToken(jwt);
        }

        public IdentityProviderUser CheckAndUpdateToken(string jwt)
        {
            // Needs HttpContext.Current with session enabled. A token identical to the stored
            // ticket reuses the session user without revalidating it.
            var user = HttpContext.Current.Session["IdentityProviderUser"] as IdentityProviderUser;
            if (user == null || user.Ticket != jwt)
            {
                user = ValidateToken(jwt);

                // The base ValidateToken throws instead of returning null, so this branch only
                // matters for an override that returns null.
                if (user != null)
                {
                    HttpContext.Current.Session["IdentityProviderUser"] = user;
                }
                else
                {
                    throw new Exception("Unable to validate JWT");
                }
            }
            return user;
        }
    }
}
