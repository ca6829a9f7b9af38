using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Collections
{
    /// <summary>
    /// Orders the items of a list by an index array: the item at position i of the list as it was
    /// when the comparer was made sorts by indexes[i]. The list is copied, so sorting it in place
    /// does not disturb the comparison.
    /// </summary>
    public class SortByIndexComparer<T> : IComparer<T>
    {
        private readonly List<T> _items;
        private readonly int[] _indexes;

        public SortByIndexComparer(IEnumerable<T> items, int[] indexes)
        {
            _items = items.ToList();
            _indexes = indexes;
        }

        public int Compare(T x, T y)
        {
            return Key(x).CompareTo(Key(y));
        }

        private int Key(T item)
        {
            int i = _items.IndexOf(item);
            return i >= 0 && i < _indexes.Length ? _indexes[i] : int.MaxValue;
        }
    }
}
