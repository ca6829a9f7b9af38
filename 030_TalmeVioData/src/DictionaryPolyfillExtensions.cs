using System;
using System.Collections.Generic;

namespace TalmeVio.Data
{
    /// <summary>
    /// Dictionary helpers that the framework lacks.
    /// </summary>
    public static class DictionaryPolyfillExtensions
    {
        /// <summary>
        /// Returns a copy of the dictionary whose string keys are matched ignoring case (ordinal). Throws if two keys
        /// of the source differ only by case.
        /// </summary>
        public static Dictionary<TKey, TValue> IgnoreCase<TKey, TValue>(this IDictionary<TKey, TValue> source)
        {
            var comparer = StringComparer.OrdinalIgnoreCase as IEqualityComparer<TKey>
                ?? throw new NotSupportedException("IgnoreCase needs string keys.");
            return new Dictionary<TKey, TValue>(source, comparer);
        }
    }
}
