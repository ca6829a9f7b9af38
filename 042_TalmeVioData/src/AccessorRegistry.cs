using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data
{
    /// <summary>
    /// Maps keys to lazily created values: each registration's factory runs on the first lookup of any of its keys,
    /// and the one value it makes serves all of them.
    /// </summary>
    internal class AccessorRegistry<TKey, TValue> where TValue : class
    {
        private sealed class Entry
        {
            public Func<TValue> Factory;
            public bool IsCreated;
            public TValue Value;
        }

        private readonly Dictionary<TKey, Entry> _entries = new Dictionary<TKey, Entry>();
        private readonly List<Entry> _order = new List<Entry>();
        private readonly object _lock = new object();

        public void Register(Func<TValue> factory, params TKey[] keys)
        {
            var entry = new Entry { Factory = factory ?? throw new ArgumentNullException(nameof(factory)) };
            lock (_lock)
            {
                // A later registration replaces an earlier one for the same key.
                foreach (var key in keys) _entries[key] = entry;
                _order.Add(entry);
            }
        }

        public bool IsRegistered(TKey key)
        {
            lock (_lock) return _entries.ContainsKey(key);
        }

        public bool IsCreated(TKey key)
        {
            lock (_lock) return _entries.TryGetValue(key, out var entry) && entry.IsCreated;
        }

        /// <summary>
        /// Gets the value for the key, creating it on first use; false if the key is not registered.
        /// </summary>
        public bool TryGet(TKey key, out TValue value)
        {
            lock (_lock)
            {
                if (!_entries.TryGetValue(key, out var entry))
                {
                    value = null;
                    return false;
                }
                if (!entry.IsCreated)
                {
                    entry.Value = entry.Factory();
                    entry.IsCreated = true;
                }
                value = entry.Value;
                return true;
            }
        }

        /// <summary>
        /// The values created so far, each once, in registration order.
        /// </summary>
        public IEnumerable<TValue> Created
        {
            get
            {
                lock (_lock) return _order.Where(e => e.IsCreated && e.Value != null && _entries.Values.Contains(e)).Select(e => e.Value).ToList();
            }
        }
    }
}
