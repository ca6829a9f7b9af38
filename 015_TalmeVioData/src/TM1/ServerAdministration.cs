using Newtonsoft.Json;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Server information.
    /// GET /api/v1/Configuration
    /// </summary>
    internal class ServersResponse : Response
    {
        /// <summary>
        /// Gets or sets the server configuration.
        /// </summary>
        [JsonProperty("value")]
        public Server[] Servers { get; set; }
    }

    /// <summary>
    /// Server information.
    /// GET /api/v1/Configuration
    /// </summary>
    internal class ServerResponse : Server
    {
    }

    /// <summary>
    /// Configuration for a running instance of TM1.
    /// </summary>
    internal class Server : NamedObject
    {
        /// <summary>
        /// Gets or sets the product version.
        /// </summary>
        public string ProductVersion { get; set; }

        /// <summary>
        /// Gets or sets the server port.
        /// </summary>
        public int PortNumber { get; set; }

        /// <summary>
        /// Gets or sets the client port.
        /// </summary>
        public int ClientMessagePortNumber { get; set; }

        /// <summary>
        /// Gets or sets the http (non-ssl) port.
        /// </summary>
        public int HTTPPortNumber { get; set; }

        /// <summary>
        /// Gets or sets whether ssl is in use.
        /// </summary>
        public bool UsingSSL { get; set; }

        /// <summary>
        /// Gets or sets the security package name.
        /// TM1Server, Kerberos or NTLM
        /// </summary>
        public string SecurityPackageName { get; set; }

        /// <summary>
        /// Gets or sets the service principal that clients connect with.
        /// </summary>
        public string ServicePrincipalName { get; set; }

        /// <summary>
        /// Gets or sets the integrated security mode.
        /// 0 = None, 1 = CAM, 2 = Windows
        /// </summary>
        public string IntegratedSecurityMode { get; set; }

        /// <summary>
        /// Gets or sets the URI that clients can connect to CAM on.
        /// </summary>
        public string ClientCAMURI { get; set; }

        /// <summary>
        /// Gets or sets the CAM passport to use when making requests against the Server.
        /// </summary>
        public int ClientPingCAMPassport { get; set; }

        /// <summary>
        /// Gets or sets the Ip Address the server is listening on.
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// Gets or sets the IPv6 Address the server is listening on (if applicable).
        /// </summary>
        public string IPv6Address { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the server is accepting clients.
        /// </summary>
        public bool AcceptingClients { get; set; }
    }

    /// <summary>
    /// Flat shape of the configuration endpoint. Unlike Server, IntegratedSecurityMode is a bool
    /// and the CAM URIs are a list, so the two classes cannot be used interchangeably for the same
    /// payload.
    /// </summary>
    internal class ConfigurationResponse : Response
    {
        public string ServerName { get; set; }
        public string AdminHost { get; set; }
        public string ProductVersion { get; set; }
        public int PortNumber { get; set; }
        public int ClientMessagePortNumber { get; set; }
        public int HTTPPortNumber { get; set; }
        /// <summary>
        /// Declared as bool, so a numeric or text security mode in the payload will not deserialize
        /// into this property.
        /// </summary>
        public bool IntegratedSecurityMode { get; set; }
        public string SecurityMode { get; set; }
        public string PrincipalName { get; set; }
        public string SecurityPackageName { get; set; }
        /// <summary>
        /// Holds several client CAM URIs, where Server holds a single ClientCAMURI.
        /// </summary>
        public string[] ClientCAMURIs { get; set; }
        public string WebCAMURI { get; set; }
        public int ClientPingCAMPassport { get; set; }
        public string ServerCAMURI { get; set; }
        public bool AllowSeparateNandCRules { get; set; }
        public string DistributedOutputDir { get; set; }
        public bool DisableSandboxing { get; set; }
        public bool JobQueuing { get; set; }
        public bool ForceReevaluationOfFeedersForFedCellsOnDataChange { get; set; }
        public string DataBaseDirectory { get; set; }
        public bool UnicodeUpperLowerCase { get; set; }
    }
}
