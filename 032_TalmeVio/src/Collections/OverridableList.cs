/*
 * Wraps a private List<T> and forwards each member to it. The members that change the list are
 * virtual so a derived class can hook them, while the Find family, ForEach, ToArray and CopyTo
 * read the inner list directly. The non-generic IList members cast and route through the virtual
 * members, so hooks also run for callers using IList.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TalmeVio.Collections
{
    /// <summary>
    /// A list whose changing members are virtual, so derived collections can act on each add and remove
    /// (for example to keep an item's parent in step). The other members read the same list as <see cref="List{T}"/>.
    /// </summary>
    public class OverridableList<T> : IList<T>, IReadOnlyList<T>, System.Collections.IList
    {
        private readonly List<T> _items = new List<T>();

        public OverridableList() { }

        /// <summary>
        /// The initial items go straight into the inner list, so an override of Add or AddRange
        /// does not see them.
        /// </summary>
        public OverridableList(IEnumerable<T> collection) { _items.AddRange(collection); }

        public virtual T this[int index] { get => _items[index]; set => _items[index] = value; }

        public virtual int Count => _items.Count;

        public bool IsReadOnly => false;

        public virtual void Add(T item) => _items.Add(item);

        /// <summary>
        /// Does not call Add: a derived class that hooks single adds must override this too, and
        /// likewise Insert with InsertRange, and the remove methods with Clear.
        /// </summary>
        public virtual void AddRange(IEnumerable<T> collection) => _items.AddRange(collection);

        public virtual void Insert(int index, T item) => _items.Insert(index, item);

        public virtual void InsertRange(int index, IEnumerable<T> collection) => _items.InsertRange(index, collection);

        public virtual bool Remove(T item) => _items.Remove(item);

        public virtual int RemoveAll(Predicate<T> match) => _items.RemoveAll(match);

        public virtual void RemoveAt(int index) => _items.RemoveAt(index);

        public virtual void RemoveRange(int index, int count) => _items.RemoveRange(index, count);

        public virtual void Clear() => _items.Clear();

        public virtual bool Contains(T item) => _items.Contains(item);

        public virtual int IndexOf(T item) => _items.IndexOf(item);

        public virtual void Sort() => _items.Sort();

        public virtual void Sort(Comparison<T> comparison) => _items.Sort(comparison);

        public virtual void Sort(IComparer<T> comparer) => _items.Sort(comparer);

        /// <summary>
        /// These read the inner list directly, so overrides of Contains, IndexOf or GetEnumerator
        /// do not change their results.
        /// </summary>
        public T Find(Predicate<T> match) => _items.Find(match);

        public List<T> FindAll(Predicate<T> match) => _items.FindAll(match);

        public T FindLast(Predicate<T> match) => _items.FindLast(match);

        public int FindIndex(Predicate<T> match) => _items.FindIndex(match);

        public bool Exists(Predicate<T> match) => _items.Exists(match);

        public void ForEach(Action<T> action) => _items.ForEach(action);

        public T[] ToArray() => _items.ToArray();

        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        public virtual IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        #region IList
        /// <summary>
        /// A value of another type makes the cast throw InvalidCastException.
        /// </summary>
        object System.Collections.IList.this[int index] { get => this[index]; set => this[index] = (T)value; }
        bool System.Collections.IList.IsFixedSize => false;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => ((ICollection)_items).SyncRoot;
        /// <summary>
        /// Reports Count - 1 as the new position, taking the item to have been appended.
        /// </summary>
        int System.Collections.IList.Add(object value) { Add((T)value); return Count - 1; }
        /// <summary>
        /// A null value never matches, because a type test is false for null, so this path cannot
        /// find or remove a stored null.
        /// </summary>
        bool System.Collections.IList.Contains(object value) => value is T t && Contains(t);
        int System.Collections.IList.IndexOf(object value) => value is T t ? IndexOf(t) : -1;
        void System.Collections.IList.Insert(int index, object value) => Insert(index, (T)value);
        void System.Collections.IList.Remove(object value) { if (value is T t) Remove(t); }
        /// <summary>
        /// Copies from the inner list directly, bypassing an overridden GetEnumerator.
        /// </summary>
        void ICollection.CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        #endregion
    }
}
