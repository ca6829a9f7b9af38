using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace TalmeVio.Identity
{
    /// <summary>
    /// Reads a signing key from a PEM key file.
    /// </summary>
    public interface ISecurityKeyReader
    {
        SecurityKey GetKey(string keyFile);
    }

    /// <summary>
    /// Asks an identity provider whether a user may perform an operation on a kind of resource
    /// in a tenant.
    /// </summary>
    public interface IAuthorizationProvider
    {
        bool IsAuthorized(IdentityProviderUser user, string tenant, string resourceType, string operation);
    }

    /// <summary>
    /// Checks a user's token with the environment that issued it and returns the token read.
    /// </summary>
    public interface ITokenValidator
    {
        JsonWebToken ValidateToken(Environments.Dorrilia.EnvironmentConfiguration env, string tokenString);
    }
}
