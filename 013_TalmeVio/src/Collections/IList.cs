using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Collections
{
#nullable enable

    public static class IList
    {
        /// <summary>
        /// Order-sensitive comparison: two nulls are equal, a null and a non-null list are not, and
        /// lengths must match.
        /// </summary>
        public static bool Equals<T>(IList<T>? l1, IList<T>? l2)
        {
            if (l1 == null && l2 == null)
            {
                return true;
            }

            if (l1 == null || l2 == null)
            {
                return false;
            }

            if (l1.Count != l2.Count)
            {
                return false;
            }

            for (int i = 0; i < l1.Count; i++)
            {
                //  If one is null then the other must be non-null because to have got here
                //  both must be same length
                if (l1[i] == null && l2[i] != null)
                {
                    return false;
                }

                //  Otherwise if one of them is non-null then call Equals on that member
                if (l1[i] != null || l2[i] != null)
                {
                    // l1[i] is non-null here, since the null-with-non-null case returned above and
                    // both-null skips this block.
                    if (!l1[i]!.Equals(l2[i]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public static bool Equals<T>(IList<T>? l1, IList<T>? l2, IEqualityComparer<T> comparer)
        {
            if (l1 == null && l2 == null)
            {
                return true;
            }

            if (l1 == null || l2 == null)
            {
                return false;
            }

            if (l1.Count != l2.Count)
            {
                return false;
            }

            for (int i = 0; i < l1.Count; i++)
            {
                //  If one is null then the other must be non-null because to have got here
                //  both must be same length
                if (l1[i] == null && l2[i] != null)
                {
                    return false;
                }

                //  Otherwise if one of them is non-null then call Equals on that member
                if (l1[i] != null || l2[i] != null)
                {
                    // Unlike the overload above, the comparer also decides when l1[i] is non-null
                    // and l2[i] is null.
                    if (!comparer.Equals(l1[i], l2[i]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public static bool Equals<T>(T?[,]? l1, T?[,]? l2)
        {
            if (l1 == null && l2 == null)
            {
                return true;
            }

            if (l1 == null || l2 == null)
            {
                return false;
            }

            if (l1.Rank != l2.Rank)
            {
                return false;
            }

            // Every dimension must match, not only the total count, so a 2x3 and a 3x2 array
            // differ.
            if (Enumerable.Range(0, l1.Rank).Any(dimension => l1.GetLength(dimension) != l2.GetLength(dimension)))
            {
                return false;
            }

            return Enumerable.Cast<T>(l1).SequenceEqual(Enumerable.Cast<T>(l2));
        }

        /// <summary>
        /// Compares as sets: order is ignored and duplicates collapse, so [1,1,2] and [1,2,2] count
        /// as the same.
        /// </summary>
        public static bool ContainsSameItems<T>(this IList<T>? l1, IList<T>? l2)
        {
            if (l1 == null && l2 == null)
            {
                return true;
            }

            if (l1 == null || l2 == null)
            {
                return false;
            }

            if (l1.Count != l2.Count)
            {
                return false;
            }

            if (l1.Count == 0)
            {
                return true;
            }

            // Counts are already equal here, so larger and smaller differ only in which list fills
            // the hash set.
            IList<T> larger;
            IList<T> smaller;
            if (l1.Count > l2.Count)
            {
                larger = l1;
                smaller = l2;
            }
            else
            {
                larger = l2;
                smaller = l1;
            }

            var largerSet = new HashSet<T>(larger);

            for (int i = 0; i < smaller.Count; i++)
            {
                if (!largerSet.Contains(smaller[i]))
                {
                    return false;
                }
            }

            return largerSet.SetEquals(smaller);
        }

        public static bool Contains<T>(T[]? a, T value)
        {
            // A null array throws, and a null element throws on Equals.
            for (int i = 0; i < a!.Length; i++)
            {
                if (a[i]!.Equals(value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Given a List<> ensure it is at least of size 'count'.  To do this add null entries
        /// if it is currently shorter than count
        /// </summary>
        public static void EnsureSize<T>(IList<T> l, int count)
        {
            while (l.Count < count)
            {
                // Pads with default(T), which is null only for reference and nullable types.
                l.Add(default!);
            }
        }

        /// <summary>
        /// Returns the existing index if present, otherwise appends and returns the new index;
        /// duplicates are never added.
        /// </summary>
        public static int AddOrFind<T>(this List<T> list, T? obj)
        {
            int index = list.IndexOf(obj!);
            if (index == -1)
            {
                index = list.Count;
                list.Add(obj!);
            }

            return index;
        }

        public static void Swap<T>(IList<T>? list, T obj1, T obj2)
        {
            int index1 = list!.IndexOf(obj1);
            // If either item is missing its index is -1 and the swap throws.
            int index2 = list.IndexOf(obj2);

            Swap(list, index1, index2);
        }

        public static void Swap<T>(IList<T> list, int idx1, int idx2)
        {
            var first = list[idx1];

            list[idx1] = list[idx2];
            list[idx2] = first;
        }

        /// <summary>
        /// Similar to RemoveAll, but the list doesn't have to be a List<> to implement IList
        /// </summary>
        public static void RemoveAll<T>(IList<T> l, Predicate<T> predicate)
        {
            // Walks backwards so removing an item does not shift those still to be checked.
            for (int i = l.Count - 1; i >= 0; i--)
            {
                if (predicate(l[i]))
                {
                    l.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Moves obj to the front, removing every earlier copy, then trims from the end to
        /// capacity, so the oldest entries drop first.
        /// </summary>
        public static void AddFirstInLastOutUniquely<T>(this IList<T> list, T obj, int? capacity = null)
        {
            while (list.Remove(obj)) ;
            list.Insert(0, obj);

            if (capacity != null)
            {
                while (list.Count > capacity)
                {
                    list.RemoveAt(list.Count - 1);
                }
            }
        }

        private class ComparerWrapper<T> : System.Collections.IComparer
        {
            private readonly System.Collections.Generic.IComparer<T> _comparer;

            internal ComparerWrapper(System.Collections.Generic.IComparer<T> comparer)
            {
                this._comparer = comparer;
            }

            public int Compare(Object? x, Object? y)
            {
                return _comparer.Compare((T)x!, (T)y!);
            }
        }

        /// <summary>
        /// Implements both comparer interfaces so one object serves the generic and non-generic
        /// sort paths.
        /// </summary>
        private class ComparisonWrapper<T> : System.Collections.Generic.IComparer<T>, System.Collections.IComparer
        {
            private readonly Comparison<T> _comparison;

            public ComparisonWrapper(Comparison<T> comparison)
            {
                _comparison = comparison;
            }

            public int Compare(T? x, T? y)
            {
                return _comparison(x!, y!);
            }

            public int Compare(Object? o1, Object? o2)
            {
                return _comparison((T)o1!, (T)o2!);
            }
        }


        public static void Sort<T>(IList<T>? list, IComparer<T> comparer)
        {
            Sort((System.Collections.IList)list!, new ComparerWrapper<T>(comparer));
        }

        public static void Sort<T>(IList<T>? list, Comparison<T> comparison)
        {
            Sort((System.Collections.IList)list!, (System.Collections.IComparer)new ComparisonWrapper<T>(comparison));
        }

        public static void Sort(System.Collections.IList? list, IComparer comparer)
        {
            // ArrayList.Adapter sorts the IList in place; a list that is not a
            // System.Collections.IList fails the cast in the callers.
            System.Collections.ArrayList.Adapter(list!).Sort(comparer);
        }

        /// <summary>
        /// Transform a list of same-shaped arrays into a 2D array.  One of two strategies used
        /// depending on the orientation required.
        /// </summary>
        public static T?[,]? To2D<T>(IEnumerable<T[]>? arrays, bool outputArraysInColumns)
        {
            if (arrays == null)
            {
                return null;
            }

            // Count() and First() enumerate the sequence again, so a one-shot sequence would be
            // read more than once.
            if (arrays.Count() == 0)
            {
                return new T[0, 0];
            }

            T?[,] result;
            
            // Inner arrays are assumed to share the first one's length; a longer one overruns the
            // result and throws.
            if (outputArraysInColumns)
            {
                //  Each of the arrays will be transformed into a column in the result
                int width = arrays.Count();
                int height = arrays.First().Length;

                // With input arrays {1,2,3} and {4,5,6}, columns mode gives result[1,2] = 6 and
                // rows mode gives result[2,1] = 6.
                result = new T[width, height];

                //  So, we basically need to loop over the outer sequence, for each array loop over its
                //  members and place them in the correct 2D array position determined by the position
                //  of the array in the outer sequence & by the index in the inner array...

                int outerIndex = 0;

                foreach (T[] innerArray in arrays)
                {
                    for(int arrayIndex = 0; arrayIndex < innerArray.Length; arrayIndex++)
                    {
                        result[outerIndex, arrayIndex] = innerArray[arrayIndex];
                    }

                    outerIndex++;
                }
            }
            else
            {
                //  Each of the arrays will be transformed into a row in the result.
                //  Logic follows identically to that in the outputArraysInColumns == true
                //  case above except that we switch where we read the dimensions from
                int width = arrays.First().Length;
                int height = arrays.Count();

                result = new T[width, height];

                int outerIndex = 0;

                foreach (T[] innerArray in arrays)
                {
                    for (int arrayIndex = 0; arrayIndex < innerArray.Length; arrayIndex++)
                    {
                        result[arrayIndex, outerIndex] = innerArray[arrayIndex];
                    }

                    outerIndex++;
                }
            }

            return result;
        }

        private class ReadWriteList<T> : IList<T>
        {
            /// <summary>
            /// Exposes a read-only list through IList&lt;T&gt;; only reads, Count and enumeration
            /// work.
            /// </summary>
            public ReadWriteList(IReadOnlyList<T> list)
            {
                _list = list;
            }

            public T this[int index] 
            {
                get
                {
                    return _list[index];
                }
                set
                {
                    throw new NotImplementedException();
                }
            }
            public int Count
            {
                get
                {
                    return _list.Count;
                }
            }
            public bool IsReadOnly
            {
                get
                {
                    return true;
                }
            }
            public void Add(T item)
            {
                throw new NotImplementedException();
            }
            public void Clear()
            {
                throw new NotImplementedException();
            }
            public bool Contains(T item)
            {
                throw new NotImplementedException();
            }
            public void CopyTo(T[] array, int arrayIndex)
            {
                throw new NotImplementedException();
            }
            public IEnumerator<T> GetEnumerator()
            {
                return _list.GetEnumerator();
            }
            public int IndexOf(T item)
            {
                throw new NotImplementedException();
            }
            public void Insert(int index, T item)
            {
                throw new NotImplementedException();
            }
            public bool Remove(T item)
            {
                throw new NotImplementedException();
            }
            public void RemoveAt(int index)
            {
                throw new NotImplementedException();
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            private IReadOnlyList<T> _list;
        }

        public static IList<T> AsReadWrite<T>(this IReadOnlyList<T> values)
        {
            //  Wrapper class implements all write methods to throw NotImplementedException

            return new ReadWriteList<T>(values);
        }
    }
}
