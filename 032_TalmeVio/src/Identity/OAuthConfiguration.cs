using TalmeVio.Identity;


namespace TalmeVio.Identity
{
    public class OAuthConfiguration : IOAuthConfiguration
    {
        public string ClientID { get; set; }

        public string ClientName { get; set; }

        public string ClientSecret { get; set; }

        public string AuthorizeUri { get; set; }

        public string TokenUri { get; set; }

        public string RedirectUri { get; set; }

        public string[] Scopes { get; set; }

        public string ResponseType { get; set; }

        public string TokenType { get; set; }

        public string Audience { get; set; }

        public override string ToString()
        {
            return IdentityExtensions.ToString(this);
        }
    }
}
