namespace TalmeVio.Identity
{
    /// <summary>
    /// Names the tenant whose repository a signed-in user works in.
    /// </summary>
    public interface ITenantProvider
    {
        string GetActiveTenantName(IdentityProviderUser user);
    }
}
