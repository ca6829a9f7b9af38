/*
 * Keeps non-null keys in an ordinary Dictionary and the null key's entry in a flag and value
 * beside it, since Dictionary rejects null keys. Each member branches on whether the key is null,
 * and enumeration, Keys, Values, Count and CopyTo combine both parts, with the null entry first.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Collections
{
    /// <summary>
    /// A dictionary that also takes null as a key (kept beside the inner dictionary, which cannot hold it).
    /// </summary>
    public class DictionaryWithNullKey<TKey, TValue> : IDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();
        /// <summary>
        /// _hasNull says whether the null key is present; _nullValue means something only while it
        /// is true.
        /// </summary>
        private bool _hasNull;
        private TValue _nullValue;

        public TValue this[TKey key]
        {
            get { if (TryGetValue(key, out var value)) return value; throw new KeyNotFoundException(); }
            // Setting overwrites, as Dictionary's indexer does, so a null key can be set again,
            // while Add rejects a second one.
            set { if (key == null) { _hasNull = true; _nullValue = value; } else _items[key] = value; }
        }

        /// <summary>
        /// Keys and Values are new lists built at each call, so later changes do not show in them.
        /// </summary>
        public ICollection<TKey> Keys => this.Select(p => p.Key).ToList();
        public ICollection<TValue> Values => this.Select(p => p.Value).ToList();
        public int Count => _items.Count + (_hasNull ? 1 : 0);
        public bool IsReadOnly => false;

        public void Add(TKey key, TValue value)
        {
            if (key != null) { _items.Add(key, value); return; }
            if (_hasNull) throw new System.ArgumentException("An item with the same key has already been added.");
            this[key] = value;
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        public void Clear() { _items.Clear(); _hasNull = false; _nullValue = default; }
        public bool Contains(KeyValuePair<TKey, TValue> item) => TryGetValue(item.Key, out var v) && EqualityComparer<TValue>.Default.Equals(v, item.Value);
        public bool ContainsKey(TKey key) => key == null ? _hasNull : _items.ContainsKey(key);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => this.ToList().CopyTo(array, arrayIndex);
        /// <summary>
        /// Removes only when the key is present with an equal value, compared with TValue's default
        /// comparer.
        /// </summary>
        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);

        public bool Remove(TKey key)
        {
            if (key != null) return _items.Remove(key);
            var had = _hasNull;
            _hasNull = false;
            // Resetting the stored value drops the reference to it once the null entry is gone.
            _nullValue = default;
            return had;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (key != null) return _items.TryGetValue(key, out value);
            value = _hasNull ? _nullValue : default;
            return _hasNull;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // The null entry's key is default(TKey), which is null for every key type that can
            // reach this branch.
            if (_hasNull) yield return new KeyValuePair<TKey, TValue>(default, _nullValue);
            foreach (var item in _items) yield return item;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A dictionary keyed by a nullable value type that also takes null as a key.
    /// </summary>
    public class DictionaryWithNullKeyStruct<TKey, TValue> : DictionaryWithNullKey<TKey?, TValue> where TKey : struct
    {
    }
}
