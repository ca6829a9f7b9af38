/*
 * Keeps a hash dictionary for lookups by key and a list of the same keys for order, and every
 * mutating member updates both. That list's order is what enumeration, Keys, Values and the
 * position indexer see. A lookup by key costs one hash probe, while IndexOf and removal by key
 * also scan the key list, so they grow with Count.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Collections
{
    /// <summary>
    /// A dictionary that keeps its entries in insertion order: enumeration, Keys and Values follow that order,
    /// and entries can be read, replaced and inserted by position.
    /// </summary>
    public class OrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>, System.Collections.Generic.IReadOnlyDictionary<TKey, TValue>
    {
        /// <summary>
        /// Owns the values; its comparer decides key equality for both collections, including the
        /// list scan in IndexOf.
        /// </summary>
        private readonly Dictionary<TKey, TValue> _dict;
        private readonly List<TKey> _keys = new List<TKey>();

        public OrderedDictionary() : this(null) { }

        public OrderedDictionary(IEqualityComparer<TKey> comparer)
        {
            // A null comparer makes Dictionary use the default equality comparer for TKey.
            _dict = new Dictionary<TKey, TValue>(comparer);
        }

        public IEqualityComparer<TKey> Comparer => _dict.Comparer;

        public int Count => _keys.Count;

        public bool IsReadOnly => false;

        public TValue this[TKey key]
        {
            get => _dict[key];
            set
            {
                // A new key goes to the end; an existing key keeps its position.
                if (!_dict.ContainsKey(key))
                    _keys.Add(key);
                _dict[key] = value;
            }
        }

        /// <summary>
        /// The value at the given position.
        /// </summary>
        public TValue this[int index]
        {
            // Goes through the key list, so an index outside 0..Count-1 throws
            // ArgumentOutOfRangeException; setting replaces the value without moving the entry.
            get => _dict[_keys[index]];
            set => _dict[_keys[index]] = value;
        }

        /// <summary>
        /// A read-only view over the live key list, not a copy, so it reflects later changes.
        /// </summary>
        public ICollection<TKey> Keys => _keys.AsReadOnly();

        /// <summary>
        /// A new list built on each call, so later changes to the dictionary do not show in it.
        /// </summary>
        public ICollection<TValue> Values => _keys.Select(k => _dict[k]).ToList();

        IEnumerable<TKey> System.Collections.Generic.IReadOnlyDictionary<TKey, TValue>.Keys => Keys;

        IEnumerable<TValue> System.Collections.Generic.IReadOnlyDictionary<TKey, TValue>.Values => Values;

        public void Add(TKey key, TValue value)
        {
            // The dictionary add runs first: a duplicate or null key throws there before the key
            // list is touched, keeping both in step.
            _dict.Add(key, value);
            _keys.Add(key);
        }

        /// <summary>
        /// Adds the entry at the given position; the key must not be present.
        /// </summary>
        public void Insert(int index, TKey key, TValue value)
        {
            _dict.Add(key, value);
            _keys.Insert(index, key);
        }

        /// <summary>
        /// The hash check avoids a list scan for absent keys; the scan uses the same comparer, so a
        /// case-insensitive dictionary finds a key given in another case.
        /// </summary>
        public int IndexOf(TKey key) => _dict.ContainsKey(key) ? _keys.FindIndex(k => _dict.Comparer.Equals(k, key)) : -1;

        public void RemoveAt(int index)
        {
            _dict.Remove(_keys[index]);
            _keys.RemoveAt(index);
        }

        public bool Remove(TKey key)
        {
            var index = IndexOf(key);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public bool ContainsKey(TKey key) => _dict.ContainsKey(key);

        public bool TryGetValue(TKey key, out TValue value) => _dict.TryGetValue(key, out value);

        public void Clear()
        {
            _dict.Clear();
            _keys.Clear();
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_dict).Contains(item);

        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            foreach (var item in this)
                array[arrayIndex++] = item;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Enumerates the key list, so adding or removing entries inside a foreach throws
            // InvalidOperationException on the next step.
            foreach (var key in _keys)
                yield return new KeyValuePair<TKey, TValue>(key, _dict[key]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
