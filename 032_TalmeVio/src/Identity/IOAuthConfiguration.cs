namespace TalmeVio.Identity
{
    /// <summary>
    /// The settings of an OAuth client (see OAuthConfiguration).
    /// </summary>
    public interface IOAuthConfiguration
    {
        string ClientID { get; }

        string ClientName { get; }

        string ClientSecret { get; }

        string AuthorizeUri { get; }

        string TokenUri { get; }

        string RedirectUri { get; }

        string[] Scopes { get; }

        string ResponseType { get; }

        string TokenType { get; }

        string Audience { get; }
    }
}
