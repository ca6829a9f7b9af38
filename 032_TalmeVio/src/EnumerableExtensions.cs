using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio
{
    /// <summary>
    /// Sequence and dictionary helpers used across the product (some are .NET Core LINQ methods that net48 lacks).
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// True when the collection is there and holds at least one item.
        /// </summary>
        public static bool IsNotNullOrEmpty<T>(this ICollection<T> source) => source != null && source.Count > 0;

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
                action(item);
        }

        /// <summary>
        /// The sequence followed by one more item.
        /// </summary>
        public static IEnumerable<T> ConcatOne<T>(this IEnumerable<T> source, T item)
        {
            return source.Concat(new[] { item });
        }

        /// <summary>
        /// The last <paramref name="count"/> items (all of them when there are fewer).
        /// </summary>
        public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> source, int count)
        {
            var list = source as IList<T> ?? source.ToList();
            return list.Skip(Math.Max(0, list.Count - Math.Max(0, count)));
        }

        /// <summary>
        /// The first item of each key, in order.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (T item in source)
            {
                if (seen.Add(keySelector(item)))
                    yield return item;
            }
        }

        /// <summary>
        /// The first item with the largest key, or default when the sequence is empty.
        /// </summary>
        public static T ItemWithMaxOrDefault<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            return ItemWithBestOrDefault(source, keySelector, 1);
        }

        /// <summary>
        /// The first item with the smallest key, or default when the sequence is empty.
        /// </summary>
        public static T ItemWithMinOrDefault<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            return ItemWithBestOrDefault(source, keySelector, -1);
        }

        private static T ItemWithBestOrDefault<T, TKey>(IEnumerable<T> source, Func<T, TKey> keySelector, int sign)
        {
            var comparer = Comparer<TKey>.Default;
            T best = default(T);
            TKey bestKey = default(TKey);
            bool any = false;
            foreach (T item in source)
            {
                TKey key = keySelector(item);
                if (!any || sign * comparer.Compare(key, bestKey) > 0)
                {
                    best = item;
                    bestKey = key;
                    any = true;
                }
            }
            return best;
        }

        public static bool TryGetFirst<T>(this IEnumerable<T> source, Func<T, bool> predicate, out T value)
        {
            foreach (T item in source)
            {
                if (predicate(item))
                {
                    value = item;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// True when the sequence holds exactly one item, which is returned.
        /// </summary>
        public static bool TryGetOnly<T>(this IEnumerable<T> source, out T value)
        {
            return TryGetOnly(source, x => true, out value);
        }

        /// <summary>
        /// True when exactly one item matches, which is returned.
        /// </summary>
        public static bool TryGetOnly<T>(this IEnumerable<T> source, Func<T, bool> predicate, out T value)
        {
            value = default(T);
            bool found = false;
            foreach (T item in source)
            {
                if (!predicate(item))
                    continue;
                if (found)
                {
                    value = default(T);
                    return false;
                }
                value = item;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// True when at least <paramref name="count"/> items match; stops reading once that many are found.
        /// </summary>
        public static bool HasAtLeast<T>(this IEnumerable<T> source, Func<T, bool> predicate, int count)
        {
            if (count <= 0)
                return true;
            foreach (T item in source)
            {
                if (predicate(item) && --count == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sorts by the key in the given direction; an already sorted sequence gets it as a further
        /// sort (ThenBy). None leaves the order unchanged.
        /// </summary>
        public static IEnumerable<T> AddOrderBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, IComparer<TKey> comparer, SortingDirection direction)
        {
            bool descending = direction == SortingDirection.Descending;
            switch (direction)
            {
                case SortingDirection.Ascending:
                case SortingDirection.Descending:
                    if (source is IOrderedEnumerable<T> ordered)
                        return descending ? ordered.ThenByDescending(keySelector, comparer) : ordered.ThenBy(keySelector, comparer);
                    return descending ? source.OrderByDescending(keySelector, comparer) : source.OrderBy(keySelector, comparer);
                default:
                    return source;
            }
        }

        public static IEnumerable<T> AddOrderBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, SortingDirection direction)
        {
            return source.AddOrderBy(keySelector, Comparer<TKey>.Default, direction);
        }

        /// <summary>
        /// The items from <paramref name="start"/>, at most <paramref name="count"/> of them.
        /// </summary>
        public static IEnumerable<T> Segment<T>(this IList<T> list, int start, int count)
        {
            int end = Math.Min(list.Count, start + count);
            for (int i = Math.Max(0, start); i < end; i++)
                yield return list[i];
        }

        /// <summary>
        /// True when the key is present and its value is a <typeparamref name="T"/>.
        /// </summary>
        public static bool TryGetValueAs<TKey, T>(this IDictionary<TKey, object> dict, TKey key, out T value)
        {
            if (dict.TryGetValue(key, out object obj) && obj is T t)
            {
                value = t;
                return true;
            }
            value = default(T);
            return false;
        }

        public static void RemoveAllByKey<TKey, TValue>(this IDictionary<TKey, TValue> dict, Func<TKey, bool> predicate)
        {
            foreach (TKey key in dict.Keys.Where(predicate).ToList())
                dict.Remove(key);
        }

        public static void RemoveAllByValue<TKey, TValue>(this IDictionary<TKey, TValue> dict, Func<TValue, bool> predicate)
        {
            foreach (TKey key in dict.Where(kv => predicate(kv.Value)).Select(kv => kv.Key).ToList())
                dict.Remove(key);
        }

        /// <summary>
        /// True when every one of the items is in the sequence.
        /// </summary>
        public static bool ContainsAll<T>(this IEnumerable<T> source, IEnumerable<T> items)
        {
            return items.All(source.Contains);
        }

        /// <summary>
        /// A sequence holding just this item.
        /// </summary>
        public static IEnumerable<T> FromSingleItem<T>(this T item)
        {
            yield return item;
        }
    }
}
