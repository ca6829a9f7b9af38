/*
 * Enumerates Level, Member and GridColRow, implicitly numbered 0 to 2.
 */
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.Model
{
    public enum Attachments
    {
        Level,
        Member,
        GridColRow,
    }
}
