/*
 * Three availability states for a server, one of them Unknown.
 */
namespace TalmeVio.Data.Access
{
    public enum ServerStates
    {
        Available,
        Unavailable,
        Unknown
    }
}
