/*
 * Cache policy kinds with implicit numbers from zero, so PublicChecked is 0 and Expires is 11.
 */
namespace TalmeVio.Data.Cache
{
    public enum PolicyTypes
    {
        PublicChecked,
        PublicUnchecked,
        Private,
        PrivateBySession,
        PrivateBySessionConnection,
        Off,
        Compressed,
        KeepUntilChanged,
        PrefetchAllReferenced,
        CellsOnly,
        UserData,
        Expires

    }
}
