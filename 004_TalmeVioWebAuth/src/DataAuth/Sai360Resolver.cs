/*
 * Supplies the signed-in user's email to the base connection resolver. It reads the
 * IdentityProviderUser that JwtTokenValidator stores in session under "IdentityProviderUser", and
 * throws rather than returning null when the session or the user is missing.
 */
using System;
using System.Web;
using TalmeVio.Identity;
using TalmeVio.Logging;

namespace TalmeVio.Web.Auth.DataAuth
{
    public class Sai360Resolver : TalmeVio.Data.Client.ConnectionResolvers.Sai360Resolver
    {
        public Sai360Resolver(TalmeVioLogger logger) : base(logger)
        {
        }

        protected override string GetEmail()
        {
            var session = HttpContext.Current?.Session;

            if (session == null)
                throw new NullReferenceException("HttpContext.Current.Session is null");

            var user = session["IdentityProviderUser"] as IdentityProviderUser;

            if (user == null)
                throw new NullReferenceException("IdentityProviderUser is null");

            _logger.Verbose("Sai360Resolver found email {email}", user.Email);

            return user.Email;
        }
    }
}
