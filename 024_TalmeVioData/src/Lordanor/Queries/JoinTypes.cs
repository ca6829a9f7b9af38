/*
 * Ways of joining sets; Crossjoin is 0 and the default.
 */
namespace TalmeVio.Data.Lordanor.Queries
{
    public enum JoinTypes
    {
        Crossjoin,
        Direct
    }
}
