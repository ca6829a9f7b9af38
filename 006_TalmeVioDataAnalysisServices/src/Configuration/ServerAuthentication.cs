using System;
using System.Configuration;
using System.Linq;
using TalmeVio.Identity;

namespace TalmeVio.Data.Configuration
{
    /// <summary>
    /// The ways a connection's credentials are asked for; a server-held configuration names the ones it serves.
    /// </summary>
    [Flags]
    public enum InteractionTypes
    {
        User = 1,
        OAuthRedirect = 2,
        NonInteractiveUserCredentials = 4
    }

    /// <summary>
    /// The "serverAuth" configuration section: authentication settings that the server holds for connections
    /// of a type (and, optionally, of one server), used in place of the user's own sign-in.
    /// </summary>
    public class ServerAuthentication : ConfigurationSection
    {
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public ServerAuthenticationConfigurationCollection ServerAuthenticationConfigurations => (ServerAuthenticationConfigurationCollection)base[""];

        /// <summary>
        /// Finds the configuration for the interaction and connection; <paramref name="config"/> is set only when one is found.
        /// </summary>
        public bool TryGetConfiguration(InteractionTypes interaction, IConnection connection, ref IOAuthConfiguration config)
        {
            var found = ServerAuthenticationConfigurations?[interaction, connection];
            if (found == null)
                return false;
            config = found;
            return true;
        }
    }

    [ConfigurationCollection(typeof(ServerAuthenticationConfiguration), AddItemName = "add")]
    public class ServerAuthenticationConfigurationCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement() => new ServerAuthenticationConfiguration();

        protected override object GetElementKey(ConfigurationElement element) => ((ServerAuthenticationConfiguration)element).GetKey();

        /// <summary>The first configuration that serves the interaction for the connection's type and server, else null.</summary>
        public ServerAuthenticationConfiguration this[InteractionTypes interaction, IConnection connection] =>
            connection == null ? null : this.Cast<ServerAuthenticationConfiguration>().FirstOrDefault(c => c.Serves(interaction, connection));
    }

    /// <summary>
    /// One server-held authentication: a user name and password, or an OAuth client (secret or key file) for a connection type.
    /// </summary>
    public class ServerAuthenticationConfiguration : ConfigurationElement, IOAuthConfiguration
    {
        [ConfigurationProperty("connectionType", IsRequired = true)]
        public string ConnectionType => (string)this["connectionType"];

        [ConfigurationProperty("server", DefaultValue = "")]
        public string Server => (string)this["server"];

        [ConfigurationProperty("interactions", DefaultValue = InteractionTypes.User | InteractionTypes.OAuthRedirect | InteractionTypes.NonInteractiveUserCredentials)]
        public InteractionTypes Interactions => (InteractionTypes)this["interactions"];

        [ConfigurationProperty("userName")]
        public string UserName => (string)this["userName"];

        [ConfigurationProperty("password")]
        public string Password => (string)this["password"];

        [ConfigurationProperty("finalPassword")]
        public string FinalPassword => (string)this["finalPassword"];

        [ConfigurationProperty("clientId")]
        public string ClientID => (string)this["clientId"];

        [ConfigurationProperty("clientName")]
        public string ClientName => (string)this["clientName"];

        [ConfigurationProperty("clientSecret")]
        public string ClientSecret => (string)this["clientSecret"];

        [ConfigurationProperty("finalClientSecret")]
        public string FinalClientSecret => (string)this["finalClientSecret"];

        [ConfigurationProperty("keyFile")]
        public string KeyFile => (string)this["keyFile"];

        [ConfigurationProperty("keyId")]
        public string KeyId => (string)this["keyId"];

        [ConfigurationProperty("issuer")]
        public string Issuer => (string)this["issuer"];

        [ConfigurationProperty("resource")]
        public string Resource => (string)this["resource"];

        [ConfigurationProperty("scopes", DefaultValue = "")]
        public string ScopeList => (string)this["scopes"];

        public string[] Scopes => ScopeList.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

        [ConfigurationProperty("endpointType", DefaultValue = ActiveDirectoryAuthentication.EndpointTypes.Token)]
        public ActiveDirectoryAuthentication.EndpointTypes EndpointType => (ActiveDirectoryAuthentication.EndpointTypes)this["endpointType"];

        [ConfigurationProperty("authorizeUri")]
        public string AuthorizeUri => (string)this["authorizeUri"];

        [ConfigurationProperty("tokenUri")]
        public string TokenUri => (string)this["tokenUri"];

        [ConfigurationProperty("redirectUri")]
        public string RedirectUri => (string)this["redirectUri"];

        [ConfigurationProperty("responseType")]
        public string ResponseType => (string)this["responseType"];

        [ConfigurationProperty("tokenType")]
        public string TokenType => (string)this["tokenType"];

        [ConfigurationProperty("audience")]
        public string Audience => (string)this["audience"];

        /// <summary>The connection type and server this configuration stands for.</summary>
        public string GetKey() => ConnectionType + "|" + Server;

        internal bool Serves(InteractionTypes interaction, IConnection connection) =>
            (Interactions & interaction) != 0
            && string.Equals(ConnectionType, connection.Type?.ToString(), StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(Server) || string.Equals(Server, connection.Server, StringComparison.OrdinalIgnoreCase));
    }
}
