/*
 * Generic metadata cache keyed by relational connection and string key: Add and Set store a value,
 * and TryGetValue reads one with the Try pattern.
 */
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Cache
{
    public interface IMetadataStructureCache
    {
        void Clear();

        void Add<T>(RelationalConnection conn, string objectKey, T value);
        void Set<T>(RelationalConnection conn, string objectKey, T value);
        bool TryGetValue<T>(RelationalConnection conn, string objectKey, out T value);
    }
}
