using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using TalmeVio.Environments;

namespace TalmeVio.Identity.Dorrilia
{
    public class DorriliaAuthorizationProvider: IAuthorizationProvider
    {
        
        private readonly IHttpClient _httpClient;
        private readonly Environments.Dorrilia.EnvironmentConfiguration _environment;

        public DorriliaAuthorizationProvider(IHttpClient httpClient, EnvironmentConfiguration environment)
        {
            _httpClient = httpClient;
            _environment = (Environments.Dorrilia.EnvironmentConfiguration)environment;
        }

        public bool IsAuthorized(IdentityProviderUser user, string tenant, string resourceType, string operation)
        {
            UriBuilder authObjectsUri = new UriBuilder(_environment.BaseUrl);
            if (!authObjectsUri.Path.EndsWith("/"))
                authObjectsUri.Path += "/";
            authObjectsUri.Path += "api/1/3/authorize";
            
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, authObjectsUri.Uri)) {

                requestMessage.Headers.Add("Accept", "application/json");
                requestMessage.Headers.Add("Accept-Encoding", "gzip, deflate");
                requestMessage.Headers.Add("X-Tracepath", "DorriliaXL");

                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("DorriliaAuthToken", user.Ticket);

                if (!tenant.IsNullOrEmpty())
                    requestMessage.Headers.Add("X-SATI", Convert.ToBase64String(Encoding.UTF8.GetBytes(tenant)));

                string body;
                AuthorizeRequest authReq = new AuthorizeRequest();

                authReq.authorizeRequests = new AuthorizeRequestItem[] {
                    new AuthorizeRequestItem {
                        index = 0,
                        resourceType = resourceType,
                        operation = operation,
                    }
                };

                body = JsonConvert.SerializeObject(authReq);
                requestMessage.Content = new StringContent(body);
                
                var data = Net.SendAndReturnFromJson<AuthorizeResponse>(_httpClient, requestMessage);
                return Net.IsNxxError(data.response[0].result, 2);
            }
        }
    }
}
