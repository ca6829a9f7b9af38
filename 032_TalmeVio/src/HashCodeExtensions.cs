namespace TalmeVio
{
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    ///   Various overloads that allow easy and fast computation of HashCodes from
    ///   primitives and system types.
    /// </summary>
    public static class HashCodeExtensions
    {
        /// <summary>
        /// Seed 17 and prime factor 31 give an order-sensitive combination; arithmetic wraps on
        /// overflow in the default unchecked context.
        /// </summary>
        private const int defaultSeed = 17;
        private const int defaultFactor = 31; // Prime multiplier

        /// <summary>
        ///   Short-hand method, for those cases that match the basic pattern.
        /// </summary>
        /// <param name = "vals"></param>
        /// <returns></returns>
        public static int GetHashCode(IEnumerable<int> vals, int seed = defaultSeed, int factor = defaultFactor)
        {
            // An empty sequence returns the seed unchanged, 17 by default. E.g. values 1 and 2
            // give (17*31+1)*31+2 = 16366.
            int hash = seed; // Initial value

            foreach (int i in vals)
            {
                hash = hash*factor + i; // update
            }

            return hash;
        }

        public static int GetHashCode(IEnumerable vals, int seed = defaultSeed, int factor = defaultFactor)
        {
            return GetHashCode(GetHashCodes(vals), seed, factor);
        }

        private static IEnumerable<int> GetHashCodes(IEnumerable vals)
        {
            foreach (object item in vals)
            {
                // Null items contribute 0, so they still shift the hash of the items after them.
                yield return item?.GetHashCode() ?? 0;
            }
        }

        /// <summary>
        ///   A val for each of the items in the collection, in the natural order of
        ///   the collection (assumes this is sensible)
        /// </summary>
        /// <param name = "vals"></param>
        /// <returns></returns>
        public static int GetHashCode<T>(IList<T> vals, int seed = defaultSeed, int factor = defaultFactor)
        {
            int hash = seed; // Initial value

            for (int i = 0; i < vals.Count; i++)
            {
                // Indexing over IList avoids allocating an enumerator; the result matches the
                // IEnumerable overloads for the same items.
                hash = hash*factor + (vals[i]?.GetHashCode() ?? 0); // update
            }

            return hash;
        }

        public static int GetHashCode<T>(IList<T> vals, IEqualityComparer<T> comparer, int seed = defaultSeed, int factor = defaultFactor)
        {
            int hash = seed; // Initial value

            for (int i = 0; i < vals.Count; i++)
            {
                T val = vals[i];

                // Null items are hashed as 0 without calling the comparer.
                hash = hash*factor + (val == null ? 0 : comparer.GetHashCode(val)); // update
            }

            return hash;
        }

        public static int GetHashCode<T>(IEnumerable<T> vals, IEqualityComparer<T> comparer, int seed = defaultSeed, int factor = defaultFactor)
        {
            return GetHashCode(GetHashCodes(vals, comparer), seed, factor);
        }

        private static IEnumerable<int> GetHashCodes<T>(IEnumerable<T> vals, IEqualityComparer<T> comparer)
        {
            foreach(T item in vals)
            {
                yield return item == null ? 0 : comparer.GetHashCode(item);
            }
        }
    }
}
