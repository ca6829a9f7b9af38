using TalmeVio.Identity;

namespace TalmeVio.Web.Auth
{
    public class DorriliaIdentityProviderUser : IdentityProviderUser
    {
        /// <summary>
        /// Gets or sets the Lordanor Jwt
        /// </summary>
        public string LordanorTicket { get; set; }
    }
}
