using System.Collections.Concurrent;

namespace TalmeVio.Collections
{
    /// <summary>
    /// Dictionary-style members for <see cref="ConcurrentDictionary{TKey, TValue}"/>.
    /// </summary>
    public static class ConcurrentDictionaryExtensions
    {
        /// <summary>
        /// Removes the entry with the given key, if there is one; returns whether one was removed.
        /// </summary>
        public static bool Remove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryRemove(key, out _);
        }
    }
}
