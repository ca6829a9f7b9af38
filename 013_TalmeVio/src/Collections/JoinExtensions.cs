using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Collections
{
    /// <summary>
    /// Joins Linq does not have.
    /// </summary>
    public static class JoinExtensions
    {
        /// <summary>
        /// Full outer join: every pair of items with equal keys, then each item of either side with no match paired
        /// with the other side's default.
        /// </summary>
        public static IEnumerable<TResult> FullOuterJoin<TA, TB, TKey, TResult>(this IEnumerable<TA> a, IEnumerable<TB> b,
            Func<TA, TKey> selectKeyA, Func<TB, TKey> selectKeyB, Func<TA, TB, TKey, TResult> projection,
            TA defaultA, TB defaultB, IEqualityComparer<TKey> comparer = null)
        {
            comparer = comparer ?? EqualityComparer<TKey>.Default;
            var bList = b.ToList();
            var bByKey = bList.ToLookup(selectKeyB, comparer);
            var matchedKeys = new HashSet<TKey>(comparer);
            foreach (var itemA in a)
            {
                var key = selectKeyA(itemA);
                var matches = bByKey[key].ToList();
                if (matches.Count == 0)
                {
                    yield return projection(itemA, defaultB, key);
                    continue;
                }
                matchedKeys.Add(key);
                foreach (var itemB in matches)
                    yield return projection(itemA, itemB, key);
            }
            foreach (var itemB in bList)
            {
                var key = selectKeyB(itemB);
                if (!matchedKeys.Contains(key))
                    yield return projection(defaultA, itemB, key);
            }
        }
    }
}
