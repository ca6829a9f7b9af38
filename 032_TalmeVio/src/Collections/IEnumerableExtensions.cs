using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Collections
{
    /// <summary>
    /// Walks trees given as a sequence of roots and a function giving each node's children (null
    /// is taken as none).
    /// </summary>
    public static class IEnumerableExtensions
    {
        /// <summary>
        /// Every node: each root followed by all its descendants, depth first.
        /// </summary>
        public static IEnumerable<T> AllRecursive<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> getChildren)
        {
            foreach (var item in items)
            {
                yield return item;
                var children = getChildren(item);
                if (children != null)
                {
                    foreach (var child in children.AllRecursive(getChildren))
                        yield return child;
                }
            }
        }

        /// <summary>
        /// The first node matching the predicate, searching level by level (the roots first, then
        /// their children, and so on); parent is the node whose child it is, or default for a root.
        /// </summary>
        public static T FindRecursive<T>(this IEnumerable<T> items, Predicate<T> predicate, out T parent, Func<T, IEnumerable<T>> getChildren)
        {
            var level = items.Select(item => Tuple.Create(default(T), item)).ToList();
            while (level.Count > 0)
            {
                foreach (var pair in level)
                {
                    if (predicate(pair.Item2))
                    {
                        parent = pair.Item1;
                        return pair.Item2;
                    }
                }
                level = level.SelectMany(pair => (getChildren(pair.Item2) ?? Enumerable.Empty<T>()).Select(child => Tuple.Create(pair.Item2, child))).ToList();
            }
            parent = default(T);
            return default(T);
        }

        public static T FindRecursive<T>(this IEnumerable<T> items, Predicate<T> predicate, Func<T, IEnumerable<T>> getChildren)
        {
            return items.FindRecursive(predicate, out _, getChildren);
        }

        /// <summary>
        /// Every combination taking one item from each list, in order (the cartesian product):
        /// [[a,b],[c]] gives [[a,c],[b,c]]. No lists, or any empty list, gives no combinations.
        /// </summary>
        public static List<List<T>> Combine<T>(this List<List<T>> lists)
        {
            var result = lists.Count == 0 ? new List<List<T>>() : new List<List<T>> { new List<T>() };
            foreach (var list in lists)
            {
                result = result.SelectMany(c => list.Select(i => new List<T>(c) { i })).ToList();
            }

            return result;
        }
    }
}
