using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json;
using TalmeVio.Environments;

namespace TalmeVio.Identity.Dorrilia
{
    public class DorriliaTenantProvider : ITenantProvider
    {
        private IHttpClient _httpClient;
        private Environments.Dorrilia.EnvironmentConfiguration _environment;
        
        public DorriliaTenantProvider(IHttpClient httpClient, EnvironmentConfiguration environment)
        {
            _httpClient = httpClient;
            _environment = (Environments.Dorrilia.EnvironmentConfiguration) environment;
        }

        public string GetActiveTenantName(IdentityProviderUser user)
        {
            UriBuilder authObjectsUri = new UriBuilder(_environment.BaseUrl);
            if (!authObjectsUri.Path.EndsWith("/"))
                authObjectsUri.Path += "/";
            authObjectsUri.Path += "a/springboard-platform-gateway-service/customers";

            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, authObjectsUri.Uri)) {

                requestMessage.Headers.Add("Accept", "application/json");
                requestMessage.Headers.Add("Accept-Encoding", "gzip, deflate");

                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("DorriliaAuthToken", user.Ticket);
                var data = Net.SendAndReturnFromJson<CustomersResponse>(_httpClient, requestMessage);

                Customer c = data.customers.FirstOrDefault(x => x.selectedCustomer);
                if (c == null)
                    throw new InvalidOperationException("No selectedCustomer found.");

                return c.customerGuid;
            }
        }
    }
}
