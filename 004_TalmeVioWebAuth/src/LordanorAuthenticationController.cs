/*
 * Exchanges the Dorrilia token held by the session user for a Lordanor token via the base
 * controller. The result is cached on that user object, so later calls within the session skip the
 * exchange.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json;
using TalmeVio.Logging;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.Auth
{
    public class LordanorAuthenticationController : TalmeVio.Controller.Lordanor.LordanorAuthenticationController
    {
        private readonly HttpSessionStateBase _session;

        public LordanorAuthenticationController(HttpSessionStateBase session) : base(Net.GetIHttpClient())
        {
            _session = session;
        }

        public string GetLordanorTokenFromDorriliaToken()
        {
            if(!AppSettings.EnableDorriliaEmbedding) throw new Exception("Can't exchange a token when not in Dorrilia.");

            // Returns null when there is no session or the session user is not a
            // DorriliaIdentityProviderUser.
            if (!(_session?["IdentityProviderUser"] is DorriliaIdentityProviderUser user))
                return null;

            // If the exchange yields null, nothing is cached and the next call tries again.
            if(user.LordanorTicket == null)
                user.LordanorTicket = GetLordanorTokenFromDorriliaToken(AppSettings.Lordanor.ApiBaseUrl, user.Ticket);

            return user.LordanorTicket;
        }
    }
}
