using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.MultidimensionalQuery
{
    public static class SetExtenstions
    {
        /// <summary>
        /// Yields every combination of keys, one per axis, in axis order; yields nothing when there
        /// are no axes, or when any axis is empty. Example: axes {a,b} and {x} give [a,x], [b,x]. Without
        /// canReturnEmpty an empty axis counts as one default key, so {a,b} and {} give [a,default],
        /// [b,default].
        /// </summary>
        public static IEnumerable<T[]> Crossjoin<T>(this IReadOnlyList<IEnumerable<T>> axisKeys, bool reuseOutputArray = false, bool canReturnEmpty = true)
        {
            if (axisKeys.Count == 0)
            {
                yield break;
            }
            List<Func<T[], IEnumerable<T>>> generators = axisKeys.Select(ax => (Func<T[], IEnumerable<T>>)((T[] outer) => ax)).ToList();
            T[] currArr = new T[axisKeys.Count];
            foreach (T[] item in Generate(generators, 0, currArr, reuseOutputArray, canReturnEmpty))
                yield return item;
        }

        /// <summary>
        /// Each generator receives the keys already chosen for earlier axes, so an axis may depend
        /// on them. canReturnEmpty is as for Crossjoin.
        /// </summary>
        public static IEnumerable<T[]> Generate<T>(IReadOnlyList<Func<T[], IEnumerable<T>>> axisGenerators, bool reuseOutputArray = false, bool canReturnEmpty = true)
        {
            if (axisGenerators.Count == 0)
            {
                yield break;
            }
            T[] intialArr = new T[axisGenerators.Count];
            foreach (T[] item in Generate(axisGenerators, 0, intialArr, reuseOutputArray, canReturnEmpty))
            {
                yield return item;
            }
        }

        //Recursively generate an array of members
        private static IEnumerable<T[]> Generate<T>(IReadOnlyList<Func<T[], IEnumerable<T>>> axisGenerators, int depth, T[] currArr, bool reuseOutputArray, bool canReturnEmpty)
        {
            // The last axis yields output arrays; earlier axes recurse one level deeper.
            bool isLastDim = depth == axisGenerators.Count - 1;
            var generator = axisGenerators[depth];

            // Each generator gets a copy of the keys chosen before it, so it cannot see or alter
            // the shared working array. Example: at depth 2 it receives the keys of axes 0 and 1.
            var prevArr = new T[depth];
            Array.Copy(currArr, 0, prevArr, 0, depth);
            var keys = generator(prevArr);
            if (!canReturnEmpty && !keys.Any())
            {
                keys = new[] { default(T) };
            }
            foreach (var key in keys)
            {
                currArr[depth] = key;
                if (isLastDim)
                {
                    T[] outputArray;
                    // With reuse, every yielded array is the same instance and is overwritten by
                    // the next step; callers must copy it before advancing or keep nothing.
                    if (reuseOutputArray)
                    {
                        outputArray = currArr;
                    }
                    else
                    {
                        outputArray = new T[depth + 1];
                        Array.Copy(currArr, outputArray, depth + 1);
                    }
                    yield return outputArray;
                }
                else
                {
                    foreach (var item in Generate(axisGenerators, depth + 1, currArr, reuseOutputArray, canReturnEmpty))
                    {
                        yield return item;
                    }
                }
            }
        }
    }
}
