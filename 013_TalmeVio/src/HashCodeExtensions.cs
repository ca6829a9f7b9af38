/*
 * Combines the hash codes of a sequence into one value by repeating ret = ret * factor + hash for
 * each element in order, with a default seed of 17 and factor of 31. Overloads accept precomputed
 * Int32 hashes, untyped or typed sequences, lists read by index, or a custom comparer. Every
 * overload except the Int32 one maps null elements to 0 and then folds the same way.
 */
namespace TalmeVio
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    public static class HashCodeExtensions
    {
        private const Int32 defaultSeed = 17;
        private const Int32 defaultFactor = 31;

        /// <summary>
        /// Example with the defaults: {1, 2} gives 17*31+1 = 528, then 528*31+2 = 16370, while {2,
        /// 1} gives 16400, so order matters. An empty sequence returns the seed. Large values
        /// overflow and wrap unless the build checks arithmetic.
        /// </summary>
        public static Int32 GetHashCode(IEnumerable<Int32> vals, Int32 seed = defaultSeed, Int32 factor = defaultFactor)
        {
            var ret = seed;
            foreach (var v in vals)
                ret = ret * factor + v;
            return ret;
        }

        public static Int32 GetHashCode(IEnumerable vals, Int32 seed = defaultSeed, Int32 factor = defaultFactor)
        {
            return GetHashCode(GetHashCodes(vals), seed, factor);
        }

        private static IEnumerable<Int32> GetHashCodes(IEnumerable vals)
        {
            foreach (var v in vals)
                yield return v?.GetHashCode() ?? 0;
        }

        public static Int32 GetHashCode<T>(IList<T> vals, Int32 seed = defaultSeed, Int32 factor = defaultFactor)
        {
            var ret = seed;
            for (var i = 0; i < vals.Count; ++i)
            {
                var val = vals[i];
                ret = ret * factor + (val?.GetHashCode() ?? 0);
            }
            return ret;
        }

        public static Int32 GetHashCode<T>(IList<T> vals, IEqualityComparer<T> comparer, Int32 seed = defaultSeed, Int32 factor = defaultFactor)
        {
            var ret = seed;
            for (var i = 0; i < vals.Count; ++i)
            {
                var val = vals[i];
                // The comparer is never called with null; a null element adds 0, as in the other
                // overloads.
                ret = ret * factor + (val != null ? comparer.GetHashCode(val) : 0);
            }
            return ret;
        }

        public static Int32 GetHashCode<T>(IEnumerable<T> vals, IEqualityComparer<T> comparer, Int32 seed = defaultSeed, Int32 factor = defaultFactor)
        {
            return GetHashCode(GetHashCodes(vals, comparer), seed, factor);
        }

        private static IEnumerable<Int32> GetHashCodes<T>(IEnumerable<T> vals, IEqualityComparer<T> comparer)
        {
            foreach (var v in vals)
                yield return v != null ? comparer.GetHashCode(v) : 0;
        }
    }
}
