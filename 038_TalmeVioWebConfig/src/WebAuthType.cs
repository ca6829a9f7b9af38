/*
 * Web authentication modes, each pinned to an explicit integer from 0 to 3.
 */
namespace TalmeVio.Web.Config
{
    public enum WebAuthType
    {
        Anon = 0,
        Basic = 1,
        Windows = 2,
        Forms = 3
    }
}
