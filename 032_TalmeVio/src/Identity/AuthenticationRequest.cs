using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Identity;


namespace TalmeVio.Identity
{
    public class AuthenticationRequest
    {
        public string Authority { get; set; }

        public string ClientID { get; set; }

        public string ClientName { get; set; }

        public string ClientSecret { get; set; }

        private bool HasClientSecret
        {
            get { return !string.IsNullOrEmpty(ClientSecret); }
        }

        public string RedirectUri { get; set; }

        public string UserAssertion { get; set; }

        public string Audience { get; set; }

        public string Tenant { get; set; }

        public string Resource { get; set; }

        public string[] Scopes { get; set; }

        public bool TrySilent { get; set; } = true;

        public bool TryInteractive { get; set; } = true;

        public Dictionary<string, string> Headers { get; set; }

        // Replicate the Resource hack in SilentADAuth - this doesn't properly support the scopes feature in MSAL.
        public string[] GetScopes()
        {
            string[] s = Scopes ?? new[] { ".default" };
            if (Resource != null) {
                string res = Resource.TrimEnd('/');
                return s.Select(perm => res + "/" + perm).ToArray();
            }

            return s;
        }

        public override string ToString()
        {
            return $"{Authority}, {ClientID}, {HasClientSecret}, {RedirectUri}, {Tenant}, {GetScopes()?.Join(",", "[", "]")}";
        }

        public AuthenticationRequest Clone()
        {
            AuthenticationRequest clone = new AuthenticationRequest
            {
                Authority = Authority,
                ClientID = ClientID,
                ClientName = ClientName,
                ClientSecret = ClientSecret,
                RedirectUri = RedirectUri,
                UserAssertion = UserAssertion,
                Audience = Audience,
                Tenant = Tenant,
                Resource = Resource,
                TrySilent = TrySilent,
                TryInteractive = TryInteractive,
                Scopes = Scopes?.ToArray(),
            };

            if (Headers != null)
                clone.Headers = new Dictionary<string, string>(Headers);

            return clone;
        }

        public static AuthenticationRequest FromOAuthConfig(IOAuthConfiguration config, ActiveDirectoryAuthentication.EndpointTypes endpointType)
        {
            string authority = endpointType == ActiveDirectoryAuthentication.EndpointTypes.Token
                ? config.TokenUri
                : config.AuthorizeUri;

            return new AuthenticationRequest
            {
                Authority = authority,
                ClientID = config.ClientID,
                ClientName = config.ClientName,
                ClientSecret = config.ClientSecret,
                RedirectUri = config.RedirectUri,
                Scopes = config.Scopes,
                Audience = config.Audience,
            };
        }
    }
}
