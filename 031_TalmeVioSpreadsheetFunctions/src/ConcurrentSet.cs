using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TalmeVio.Collections
{
    /// <summary>
    /// A thread-safe set: the keys of a concurrent dictionary.
    /// </summary>
    public class ConcurrentSet<T> : IEnumerable<T>
    {
        private readonly ConcurrentDictionary<T, byte> m_Items = new ConcurrentDictionary<T, byte>();

        public int Count => m_Items.Count;

        /// <summary>Adds the item; false when it is already in the set.</summary>
        public bool TryAdd(T item) => m_Items.TryAdd(item, 0);

        public void Add(T item) => TryAdd(item);

        public bool Remove(T item) => m_Items.TryRemove(item, out _);

        public bool Contains(T item) => m_Items.ContainsKey(item);

        public IEnumerator<T> GetEnumerator() => m_Items.Keys.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
