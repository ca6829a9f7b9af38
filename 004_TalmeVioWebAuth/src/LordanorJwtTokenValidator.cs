using System;
using System.Web;
using System.Net;
using System.Net.Http;
using TalmeVio.Identity;
using TalmeVio.Logging;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.Auth
{
    public class LordanorJwtTokenValidator : JwtTokenValidator
    {
        public override IdentityProviderUser ValidateToken(string jwt)
        {
            // Somewhere around here the `Authorization` header gets stripped out, so we can't do a session validation against the well-known end-point
            // that requires it. There is no `Authorization` header in the resultant HttpRequestMessage at the server hosting Lordanor.

            // The `UserData` reflects the information that we get from Azure, so we should be ok with that.
            var uri = new Uri($"{AppSettings.Lordanor.ApiBaseUrl}/Security/UserData");
            var request = new HttpRequestMessage { RequestUri = uri };
            request.Headers.Add("Accept", "application/json");
            request.Headers.Add("Accept-Encoding", "gzip, deflate");
            // Tenant comes from the posted form. CR/LF characters are removed before it is placed
            // in a request header.
            request.Headers.Add("Tenant", HttpContext.Current.Request.Form["Tenant"].RemoveCrLf());
            request.Headers.Add("Authorization", $"Bearer {jwt}");
            request.Method = HttpMethod.Get;

            try
            {
                // The token counts as valid when the service returns user data for it. Nothing is
                // checked locally. The returned userName becomes the name, email and effective
                // user.
                dynamic data = Net.SendAndReturnFromJson<dynamic>(Net.GetHttpClient(true), request, null, _logger);

                string useridentifier = data.userName;

                // MemberOf is set to the bare separator "~" and is not taken from the response.
                return new IdentityProviderUser
                {
                    UserName = useridentifier,
                    DisplayName = data.name,
                    Email = useridentifier,
                    EffectiveUser = useridentifier,
                    MemberOf = "~",
                    Ticket = jwt
                };
            }
            catch (HttpRequestExceptionWithDetails ex)
            {
                // The service's response body is appended to the message so it appears wherever
                // the exception is logged.
                throw new Exception($"{ex.Message} - {ex.Content}", ex);
            }
        }
    }
}
