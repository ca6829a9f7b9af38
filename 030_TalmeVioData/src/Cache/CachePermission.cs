/*
 * Result of a cache permission check, with Undefined as a third state besides Allowed and Denied.
 */
namespace TalmeVio.Data.Cache
{
    public enum CachePermission
    {
        Allowed,
        Denied,
        Undefined,
    }
}
