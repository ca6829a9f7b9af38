/*
 * How a member is stored; Stored is 0 and the default.
 */
namespace TalmeVio.Data.Lordanor
{
    enum MemberStorage
    {
        Stored,
        Shared,
        Static
    }
}
