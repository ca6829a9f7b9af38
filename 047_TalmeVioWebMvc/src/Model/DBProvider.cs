/*
 * Lists database provider kinds, with MsAccess 0, MsSql 1 and Other 2.
 */
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.Model
{
    public enum DBProvider
    {
        /// <summary>
        /// Because Unknown is -1, an unassigned DBProvider defaults to 0, which is MsAccess.
        /// </summary>
        Unknown = -1,
        MsAccess,
        MsSql,
        Other
    }
}
