/*
 * Holds a single shared constant: a namespace URI string for the proxy.
 */
namespace TalmeVio.Data.Proxy
{
    public static class ProxyServiceConfig
    {
        public const string Namespace = "http://talmevio.com";
    }

}
