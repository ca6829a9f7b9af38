/*
 * Caps a concurrent dictionary at a fixed entry count by evicting keys in first-insertion order.
 * The hiding wrappers for adding methods call the base operation, queue the key if it is not yet
 * queued, then remove the oldest queued keys until Count is back within Capacity. A capacity of
 * zero or less disables the queue and all eviction. Because the wrappers hide rather than
 * override, calls made through a ConcurrentDictionary reference bypass the tracking.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;

namespace TalmeVio.Data.Cache.Collections
{
    public class ConcurrentDictionaryWithCapacity<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
        /// <summary>
        /// Null when capacity is disabled; otherwise each tracked key appears once, oldest at the
        /// front.
        /// </summary>
        ConcurrentQueue<TKey> m_ContentKeys;
        /// <summary>
        /// Stays null with the capacity-only constructor, in which case Contains compares keys with
        /// the default comparer.
        /// </summary>
        IEqualityComparer<TKey> m_Comparer;

        public ConcurrentDictionaryWithCapacity(int capacity) : base()
        {
            Init(capacity);
        }

        public ConcurrentDictionaryWithCapacity(IEqualityComparer<TKey> comparer, int capacity) : base(comparer)
        {
            m_Comparer = comparer;
            Init(capacity);
        }

        private void Init(int capacity)
        {
            Capacity = capacity;
            m_ContentKeys = HasCapacity ? new ConcurrentQueue<TKey>() : null;
        }

        public int Capacity { get; private set; }

        protected bool HasCapacity { get { return Capacity > 0; } }

        public void CheckSize(TKey key)
        {
            if (!HasCapacity)
            {
                return;
            }

            // The key is queued only when it is not already queued, so updates and lookups of
            // existing keys keep the key's first position instead of queuing it again.
            if (!m_ContentKeys.Contains(key, m_Comparer))
            {
                m_ContentKeys.Enqueue(key);
            }

            CheckSize();
        }

        public void CheckSize()
        {
            if (!HasCapacity)
            {
                return;
            }

            TKey outKey;

            // With Capacity 2 and keys a, b, c added in turn, Count reaches 3 and a is dequeued
            // and removed; an empty queue ends the loop even if Count stays above Capacity.
            while (Count > Capacity)
            {
                if (!m_ContentKeys.TryDequeue(out outKey))
                {
                    break;
                }

                this.Remove(outKey);
            }
        }

        /// <summary>
        /// Replaces the queue so keys from before the clear are not evicted later.
        /// </summary>
        public new void Clear()
        {
            base.Clear();

            if (HasCapacity)
            {
                m_ContentKeys = new ConcurrentQueue<TKey>();
            }
        }

        public new TValue AddOrUpdate(TKey key, System.Func<TKey, TValue> addValueFactory, System.Func<TKey, TValue, TValue> updateValueFactory)
        {
            var val = base.AddOrUpdate(key, addValueFactory, updateValueFactory);

            CheckSize(key);

            return val;
        }

        public new TValue AddOrUpdate(TKey key, TValue addValue, System.Func<TKey, TValue, TValue> updateValueFactory)
        {
            var val = base.AddOrUpdate(key, addValue, updateValueFactory);

            CheckSize(key);

            return val;
        }

        public new TValue GetOrAdd(TKey key, System.Func<TKey, TValue> valueFactory)
        {
            var val = base.GetOrAdd(key, valueFactory);

            CheckSize(key);

            return val;
        }

        public new TValue GetOrAdd(TKey key, TValue value)
        {
            var val = base.GetOrAdd(key, value);

            CheckSize(key);

            return val;
        }

        public new bool TryAdd(TKey key, TValue value)
        {
            var added = base.TryAdd(key, value);

            CheckSize(key);

            return added;
        }
    }
}
