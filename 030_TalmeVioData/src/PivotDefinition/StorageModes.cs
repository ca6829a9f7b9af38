/*
 * Storage modes with implicit numbers from zero, Molap 0 through OnDisk 3.
 */
namespace TalmeVio.Data.PivotDefinition
{
    public enum StorageModes
    {
        Molap,
        Rolap,
        InMemory,
        OnDisk,
    }
}
