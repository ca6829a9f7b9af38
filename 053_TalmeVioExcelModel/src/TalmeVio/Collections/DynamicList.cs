using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Collections
{
    /// <summary>
    /// A list of items that can die underneath it (closed sheets): membership uses the comparer's
    /// AreEqual, and GetValidEntries drops the items that are no longer valid.
    /// </summary>
    public class DynamicList<T> : IEnumerable<T>
    {
        private readonly DynamicComparer<T> _comparer;
        private readonly List<T> _items = new List<T>();

        public DynamicList(DynamicComparer<T> comparer)
        {
            _comparer = comparer;
        }

        public void Add(T item) => _items.Add(item);

        public void Insert(int index, T item) => _items.Insert(index, item);

        public bool Contains(T item) => _items.Any(i => _comparer.AreEqual(i, item));

        public IEnumerable<T> GetValidEntries()
        {
            _items.RemoveAll(i => !_comparer.IsValid(i));
            return _items.ToList();
        }

        public IEnumerator<T> GetEnumerator() => _items.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
