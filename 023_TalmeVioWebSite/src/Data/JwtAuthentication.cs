/*
 * Authenticates against Active Directory while supplying its own client credentials and session
 * ticket. GetAccessTokenSilent copies the caller's request into a new one. It takes the client ID
 * and secret from app settings when those are set and from the inherited values otherwise, so the
 * caller's request stays unchanged. UserAssertion returns the ticket of the IdentityProviderUser
 * stored in session, and the base assertion when there is no session, user or ticket.
 */
using System.Web;
using TalmeVio.Identity;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.Site.Data
{
    public class JwtAuthentication : ActiveDirectoryAuthentication
    {
        public JwtAuthentication(HttpContext context) : base(context)
        {
        }

        public override string GetAccessTokenSilent(AuthenticationRequest authRequest)
        {
            AuthenticationRequest adjustedAuthRequest = new AuthenticationRequest();
            adjustedAuthRequest.Authority = authRequest.Authority;
            adjustedAuthRequest.RedirectUri = authRequest.RedirectUri;
            adjustedAuthRequest.Resource = authRequest.Resource;
            adjustedAuthRequest.Scopes = authRequest.Scopes;
            adjustedAuthRequest.Tenant = authRequest.Tenant;
            adjustedAuthRequest.UserAssertion = authRequest.UserAssertion;
            adjustedAuthRequest.ClientID = AppSettings.AppServiceJwtSlientClientID ?? ClientID;
            adjustedAuthRequest.ClientSecret = AppSettings.AppServiceJwtSlientClientSecret ?? ClientSecret;
            return base.GetAccessTokenSilent(adjustedAuthRequest);
        }

        protected override string UserAssertion
        {
            get
            {
                if (Context?.Session != null)
                {
                    IdentityProviderUser user = Context.Session["IdentityProviderUser"] as IdentityProviderUser;
                    if (user != null && !user.Ticket.IsNullOrEmpty())
                    {
                        return user?.Ticket;
                    }
                }
                return base.UserAssertion;
            }
        }

    }
}
