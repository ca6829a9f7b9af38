using System.Collections.Generic;

namespace TalmeVio.Identity
{
    /// <summary>
    /// A user for the IdentityProvider, this is the representation of the 'identity' entry in the sessions
    /// </summary>
    public class IdentityProviderUser
    {
        /// <summary>The key name for an identity provider user</summary>
        public const string IdentityProviderUserKey = "IdentityProviderUser";

        /// <summary>The User's username, in the form username@tenant, i.e. user@company.example</summary>
        public string UserName { get; set; }

        /// <summary>The User's email, this is a full email i.e. "Jane Doe &lt;jane.doe@company.example&gt;"</summary>
        public string Email { get; set; }

        /// <summary>The Users MemberOf entries</summary>
        public string MemberOf { get; set; }

        /// <summary>The users effective role</summary>
        public string EffectiveRole { get; set; }

        /// <summary>The SQL context for the user, includes the TenantKey</summary>
        public string SQLContext { get; set; }

        /// <summary>The effective user for a user</summary>
        public string EffectiveUser { get; set; }

        /// <summary>The display name of the user</summary>
        public string DisplayName { get; set; }

        /// <summary>If provided the given forms authentication ticket text</summary>
        public string Ticket { get; set; }

        /// <summary>
        /// The list of roles this user is a member of.
        /// </summary>
        public List<int> Roles { get; } = new List<int>();
    }
}
