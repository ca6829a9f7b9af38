using System.Collections.Concurrent;

namespace TalmeVio.Data.Cache
{
    /// <summary>
    /// One instance may be shared across threads; the concurrent dictionary keeps each call atomic.
    /// </summary>
    public class MetadataStructureCache : IMetadataStructureCache
    {
        /// <summary>
        /// Dictionary of metadata entries, indexed by connection key (see <see cref="GetKey"/>).
        /// </summary>
        private ConcurrentDictionary<string, object> _cache = new ConcurrentDictionary<string, object>();

        /// <inheritdoc/>
        public void Clear()
        {
            _cache.Clear();
        }

        /// <inheritdoc/>
        public void Add<T>(RelationalConnection conn, string objectKey, T value)
        {
            string key = GetKey(conn, objectKey);
            // TryAdd leaves an existing entry untouched, so the first value stored for a key wins;
            // use Set to replace it.
            _cache.TryAdd(key, value);
        }

        /// <inheritdoc/>
        public void Set<T>(RelationalConnection conn, string objectKey, T value)
        {
            string key = GetKey(conn, objectKey);
            _cache[key] = value;
        }

        /// <inheritdoc/>
        public bool TryGetValue<T>(RelationalConnection conn, string objectKey, out T value)
        {
            string key = GetKey(conn, objectKey);

            // A stored value of another type is treated as a miss, so the same key read as the
            // wrong T returns false rather than throwing.
            if (_cache.TryGetValue(key, out object result) && result is T tResult)
            {
                value = tResult;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Get a unique key based on the connection and object key parameters.
        /// </summary>
        private static string GetKey(RelationalConnection conn, string objectKey)
        {
            // Keys are only unique if the object key cannot itself contain a colon that makes two
            // pairs join to the same string.
            return conn.GetConnectionKey() + ":" + objectKey;
        }
    }
}
