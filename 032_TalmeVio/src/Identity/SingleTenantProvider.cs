using TalmeVio.Identity;

namespace TalmeVio.Identity
{
    public class SingleTenantProvider: ITenantProvider
    {
        public string GetActiveTenantName(IdentityProviderUser user)
        {
            return "Default Tenant";
        }
    }
}
