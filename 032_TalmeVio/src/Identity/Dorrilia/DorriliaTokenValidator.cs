using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using TalmeVio.Environments;
using TalmeVio.Features;

namespace TalmeVio.Identity.Dorrilia
{
    public class DorriliaTokenValidator: ITokenValidator
    {
        protected ITalmeVioLogger _logger;
        protected IHttpClient _httpClient;
        protected ILaunchDarklyFeatureService _ldClient;

        public DorriliaTokenValidator(ITalmeVioLogger logger = null, IHttpClient httpClient = null, ILaunchDarklyFeatureService ldClient = null)
        {
            _logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
            _httpClient = httpClient ?? ServiceProvider.Current.GetInstance<IHttpClient>();
            _ldClient = ldClient ?? ServiceProvider.Current.GetInstance<ILaunchDarklyFeatureService>();
        }
        
        public JsonWebToken ValidateToken(Environments.Dorrilia.EnvironmentConfiguration env, string tokenString)
        {
            LaunchDarklyContext ctx = new LaunchDarklyContext{ Environment = new LaunchDarklyContext.ContextEnvironment(null) { Dorrilia = env.Name }};
            if (_ldClient.GetBoolFeatureValue("xl3.data.dorriliaJwtValidation", context: ctx))
                return ValidateJwt(env, tokenString);
            else
                return ValidateDorriliaToken(env, tokenString);
        }

        private JsonWebToken ValidateDorriliaToken(Environments.Dorrilia.EnvironmentConfiguration env, string tokenString)
        {
            UriBuilder authObjectsUri = new UriBuilder(env.BaseUrl);
            if (!authObjectsUri.Path.EndsWith("/"))
                authObjectsUri.Path += "/";
            authObjectsUri.Path += "token/validate";

            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, authObjectsUri.Uri)) {
                requestMessage.Headers.Add("Accept", "application/json");
                requestMessage.Headers.Add("Accept-Encoding", "gzip, deflate");

                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("DorriliaAuthToken", tokenString);
                
                Net.SendAndReturnFromJson<object>(_httpClient, requestMessage);

                JsonWebTokenHandler tokenHandler = new JsonWebTokenHandler();
                JsonWebToken jsonWebToken = tokenHandler.ReadJsonWebToken(tokenString);

                return jsonWebToken;
                
            }
        }

        private JsonWebToken ValidateJwt(Environments.Dorrilia.EnvironmentConfiguration env, string tokenString)
        {
            try {
                JsonWebTokenHandler tokenHandler = new JsonWebTokenHandler();
                JsonWebToken jsonWebToken = tokenHandler.ReadJsonWebToken(tokenString);
                TokenValidationParameters validationParameters = GetValidationParameters(env, jsonWebToken);

                TokenValidationResult validationResult = tokenHandler.ValidateToken(tokenString, validationParameters);

                if (!validationResult.IsValid) {
                    throw new SecurityException("Token validation failed: " + (validationResult.Exception?.Message ?? "Unknown error"));
                }
            
                return jsonWebToken;
            }
            catch (Exception ex) {
                _logger.Error(ex, "JWT token validation failed");
                throw new SecurityException("Invalid security token", ex);
            }
        }

        private TokenValidationParameters GetValidationParameters(Environments.Dorrilia.EnvironmentConfiguration env, JsonWebToken token)
        {
            string jwksUrl = env.BaseUrl + "/token/.well-known/jwks.json";
            var jwks = GetJwks(jwksUrl);

            // Verify algorithm
            if (token.GetHeaderValue<string>("alg") != "RS256") {
            
                _logger.Information($"JwtTokenValildation:validate access token algorithm is not RS256");
                throw new Exception("Access token algorithm is not RS256");
            }
            else {
                string kid = token.GetHeaderValue<string>("kid");
            }

            return new TokenValidationParameters {
                // issuer 
                IssuerSigningKeys = jwks.Keys,
                
                ValidateIssuer = true,
                ValidIssuer = "https://auth.vendor.example",
                
                // audience 
                ValidateAudience = true,
                ValidAudience = "https://api.vendor.example",
                
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(5)
            };
        }
        
        private static readonly ConcurrentDictionary<string, (JsonWebKeySet Keys, DateTime Expiry)> _jwksCache =
            new ConcurrentDictionary<string, (JsonWebKeySet, DateTime)>();

        protected JsonWebKeySet GetJwks(string jwksUrl, bool forceRefresh = false)
        {
            var now = DateTime.UtcNow;

            if (!forceRefresh &&
                _jwksCache.TryGetValue(jwksUrl, out var cached) &&
                cached.Expiry > now) {
                return cached.Keys;
            }

            try {
                // Fetch JWKS
                string jwksJson = _httpClient.GetStringAsync(jwksUrl).Result;
                var jwks = JsonWebKeySet.Create(jwksJson);

                // Cache for 5 minutes
                var cacheExpiry = now.Add(TimeSpan.FromMinutes(5));
                _jwksCache[jwksUrl] = (jwks, cacheExpiry);

                _logger.Information("JWKS refreshed from {url}", jwksUrl);
                return jwks;
            }
            catch (Exception ex) {
                _logger.Error(ex, "Failed to fetch JWKS from {url}", jwksUrl);

                // Fallback to expired cache if available (graceful degradation)
                if (_jwksCache.TryGetValue(jwksUrl, out var expired)) {
                    _logger.Warning("Using expired JWKS cache due to fetch failure");
                    return expired.Keys;
                }

                throw new SecurityException("Unable to fetch JWKS and no cache available", ex);
            }
        }
    }
}
