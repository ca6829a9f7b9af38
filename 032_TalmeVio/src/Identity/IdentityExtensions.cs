using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace TalmeVio.Identity
{
    public static class IdentityExtensions
    {
        public static OAuthConfiguration ToOAuthConfiguration(this OpenIdConnectConfiguration config)
        {
            return new OAuthConfiguration
            {
                AuthorizeUri = config.AuthorizationEndpoint,
                TokenUri = config.TokenEndpoint,
            };
        }

        public static string GetClaim(this JwtSecurityToken token, string key)
        {
            return token.Claims.FirstOrDefault(c => c.Type == key)?.Value;
        }

        public static IEnumerable<string> GetClaims(this JwtSecurityToken token, string key)
        {
            return token.Claims.Where(c => c.Type == key).Select(c => c.Value);
        }

        public static string ToString(this IOAuthConfiguration config)
        {
            return $"ClientID={config.ClientID};" +
                   $"ClientSecret={new string('x', config.ClientSecret?.Length ?? 0)};" +
                   $"AuthorizeUri={config.AuthorizeUri};" +
                   $"TokenUri={config.TokenUri};" +
                   $"RedirectUri={config.RedirectUri};" +
                   $"Scopes={config.Scopes?.Join(",")};" +
                   $"ResponseType={config.ResponseType};" +
                   $"TokenType={config.TokenType};";
        }
    }
}
