/*
 * Turns a Dorrilia or Auth0 token into a Lordanor token by sending it to the exchange endpoint and
 * reading Token from the JSON reply. For Dorrilia, the endpoint is derived from the Dorrilia URL
 * and the token may first be unwrapped from JSON. For Auth0, the caller supplies the endpoint.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using TalmeVio.Data;
using TalmeVio.Data.Dorrilia;
using TalmeVio.Data.Lordanor;

namespace TalmeVio.Controller.Lordanor
{
    /// <summary>
    /// Exchanges an Dorrilia or Auth0 token for a Lordanor token at the consolidation API's
    /// /Security/exchange endpoint.
    /// </summary>
    public class LordanorAuthenticationController
    {
        readonly IHttpClient _client;

        public LordanorAuthenticationController(IHttpClient client = null)
        {
            // With no client passed in, one is taken from the current service provider.
            _client = client ?? ServiceProvider.Current.GetInstance<IHttpClient>();
        }

        public string GetLordanorTokenFromDorriliaToken(string dorriliaUrl, string dorriliaToken)
        {
            TokenInfo tokenInfo = new JsonParsing().GetTokenFromString(dorriliaToken);
            // When the token text parses as token JSON, its tokenValue is sent; otherwise the
            // string is sent unchanged.
            if (tokenInfo != null)
            {
                dorriliaToken = tokenInfo.tokenValue;
            }

            Uri lordanorEndpointUri = GetLordanorEndpointFromDorriliaUri(dorriliaUrl);

            return ExchangeToken(lordanorEndpointUri, dorriliaToken, "dorrilia");
        }

        public string GetLordanorTokenFromAuth0Token(string lordanorUrl, string auth0Token)
        {
            Uri lordanorEndpointUri = new Uri(lordanorUrl);

            return ExchangeToken(lordanorEndpointUri, auth0Token, "auth0");
        }

        private string ExchangeToken(Uri lordanorEndpointUri, string token, string type)
        {
            // Trimming a trailing slash first keeps exactly one slash before "Security", whether
            // or not the base URL ends in one.
            string url = lordanorEndpointUri.ToString().TrimEnd('/') + "/Security/exchange";

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // A Dorrilia token travels as the att cookie and an Auth0 token as a Bearer
                // header. Any other type string sends the request with no credentials.
                switch (type)
                {
                    case "dorrilia":
                        request.Headers.Add("Cookie", "att=" + token);
                        break;
                    case "auth0":
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        break;
                }

                LordanorToken lordanorToken = Net.SendAndReturnFromJson<LordanorToken>(_client, request);
                return lordanorToken.Token;
            }
        }

        public Uri GetLordanorEndpointFromDorriliaUri(string dorriliaUrl)
        {
            return GetLordanorEndpointFromDorriliaUri(new Uri(dorriliaUrl));
        }

        public Uri GetLordanorEndpointFromDorriliaUri(Uri dorriliaUri)
        {
            if (!Net.IsDorriliaHost(dorriliaUri))
                throw new ArgumentException("Dorrilia URI expected.", nameof(dorriliaUri));

            return new UriBuilder(dorriliaUri.GetLeftPart(UriPartial.Authority))
            {
                Path = "consolidation-api",
            }.Uri;
        }
    }
}
