using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Collections
{
    /// <summary>
    /// A dictionary whose keys (workbooks, sheets, ranges) can die underneath it: keys are matched
    /// with the comparer's AreEqual, and entries whose key is no longer valid are dropped on each
    /// lookup, raising InvalidItemRemoved.
    /// </summary>
    public class DynamicDictionary<TKey, TValue>
    {
        private readonly DynamicComparer<TKey> _comparer;
        private readonly List<KeyValuePair<TKey, TValue>> _items = new List<KeyValuePair<TKey, TValue>>();

        public DynamicDictionary(DynamicComparer<TKey> comparer)
        {
            _comparer = comparer;
        }

        public event EventHandler InvalidItemRemoved;

        public IEnumerable<TKey> Keys => _items.Select(i => i.Key).ToList();

        public IEnumerable<TValue> Values => _items.Select(i => i.Value).ToList();

        public TValue this[TKey key]
        {
            get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException();
            set
            {
                Remove(key);
                _items.Add(new KeyValuePair<TKey, TValue>(key, value));
            }
        }

        public void Add(TKey key, TValue value)
        {
            if (TryGetValue(key, out _))
                throw new ArgumentException("An item with the same key has already been added.");
            _items.Add(new KeyValuePair<TKey, TValue>(key, value));
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            PruneInvalidEntries();
            int i = IndexOf(key);
            value = i < 0 ? default(TValue) : _items[i].Value;
            return i >= 0;
        }

        public bool Remove(TKey key)
        {
            int i = IndexOf(key);
            if (i < 0)
                return false;
            _items.RemoveAt(i);
            return true;
        }

        public void Clear() => _items.Clear();

        /// <summary>Drops the entries whose key is no longer valid; the event is raised once per entry.</summary>
        public void PruneInvalidEntries()
        {
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (_comparer.IsValid(_items[i].Key))
                    continue;
                var item = _items[i];
                _items.RemoveAt(i);
                OnInvalidItemRemoved(item.Value);
                InvalidItemRemoved?.Invoke(item.Value, EventArgs.Empty);
            }
        }

        protected virtual void OnInvalidItemRemoved(TValue value)
        {
        }

        private int IndexOf(TKey key) => _items.FindIndex(i => _comparer.AreEqual(i.Key, key));
    }

    /// <summary>A dynamic dictionary that disposes the values of the entries it drops as invalid.</summary>
    public class DynamicDisposableDictionary<TKey, TValue> : DynamicDictionary<TKey, TValue> where TValue : IDisposable
    {
        public DynamicDisposableDictionary(DynamicComparer<TKey> comparer) : base(comparer)
        {
        }

        protected override void OnInvalidItemRemoved(TValue value) => value?.Dispose();
    }
}
