/*
 * Holds a server's version and an optional, nullable mode as plain settable properties.
 */
namespace TalmeVio.Data.Cache
{
    public class ServerInfo
    {
        public System.Version Version { get; set; }
        public ServerMode? ServerMode { get; set; }
    }
}
