namespace TalmeVio.Identity
{
    /// <summary>
    /// Who signs a user in to a connection's service: the service itself (Standard), Microsoft
    /// Entra ID (formerly Azure AD), or MAC.
    /// </summary>
    public enum IdentityProviders
    {
        Standard,
        AzureAD,
        MAC
    }
}
