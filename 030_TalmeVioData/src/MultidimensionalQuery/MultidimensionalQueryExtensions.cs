using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.MultidimensionalQuery {
    public static class MultidimensionalQueryExtensions {
        public static void CalculateHierarchizeOrder<TKey>(this IEnumerable<IMember<TKey>> members)
            where TKey:IEquatable<TKey>
        {
            var orderNo = 0;
            var postOrderNo=0;
            CalculateHierarchizeOrder(members, ref orderNo,ref postOrderNo);
        }
      

        /// <summary>
        /// Both counters are shared across the whole recursion, so numbering is global over all
        /// roots: a parent gets its pre-order number before its children and its post-order number
        /// after them.
        /// </summary>
        private static void CalculateHierarchizeOrder<TKey>(IEnumerable<IMember<TKey>> members,
                ref int orderNo,ref int postOrderNo)
            where TKey : IEquatable<TKey> {
            foreach (var member in members) {
                member.HierarchizeOrder = orderNo++;
                if (member.Children != null) {
                    CalculateHierarchizeOrder(member.Children, ref orderNo,ref postOrderNo);
                }
                // For a root A with child B, A gets order 0 and post-order 1, B gets order 1 and
                // post-order 0.
                member.HierarchizePostOrder = postOrderNo++;
            }
        }

        /// <summary>
        /// Returns the corresponding list of integers that 
        /// identify the ordinals of an iterative tuple
        /// </summary>
        public static IEnumerable<int[]> IterateCells(this IEnumerable<int>[] axisIndexes) {
            // With no axes there are no cells, so nothing is yielded rather than one empty tuple.
            if (axisIndexes.Length == 0) {
                return Enumerable.Empty<int[]>();
            }
            var cellIndexes = new int[axisIndexes.Length];
            return IterateCells(axisIndexes, cellIndexes);
        }

        private static IEnumerable<int[]> IterateCells(IEnumerable<int>[] axisIndexes, int[] cellIndexes) {
            return IterateCells(axisIndexes, cellIndexes, axisIndexes.Length - 1);
        }

        /// <summary>
        /// The last axis is the outermost loop and axis 0 varies fastest; e.g. axes {0,1} and {5,6}
        /// yield [0,5],[1,5],[0,6],[1,6].
        /// </summary>
        private static IEnumerable<int[]> IterateCells(IEnumerable<int>[] axisIndexes, int[] cellIndexes, int depth) {
            IEnumerable<int> axis = axisIndexes[depth];
            foreach (Int32 item in axis) {
                cellIndexes[depth] = item;
                if (depth == 0) {
                    // The same array instance is yielded for every combination and overwritten on
                    // the next step, so callers must copy it if they keep it past one iteration.
                    yield return cellIndexes;
                }
                else {
                    foreach (int[] itm in IterateCells(axisIndexes, cellIndexes, depth - 1)) {
                        yield return itm;
                    }
                }
            }
        }

        internal static List<T> AsList<T>(this IEnumerable<T> objects) {
            // Returns the same instance when it is already a List, so changes through the result
            // can affect the caller's collection.
            return objects as List<T> ?? objects.ToList();
        }

        internal static IList<T> AsIList<T>(this IEnumerable<T> objects) {
            return objects as IList<T> ?? objects.ToList();
        }

        internal static int IndexOf<T>(this IReadOnlyList<T> list, T item) {
            for (int i = 0; i < list.Count; i++)
                if (EqualityComparer<T>.Default.Equals(list[i], item))
                    return i;
            return -1;
        }

        /// <summary>
        /// Orders by the key with the comparer; Descending reverses it, None keeps the order given.
        /// </summary>
        internal static IEnumerable<T> Order<T, TValue>(this IEnumerable<T> items, Func<T, TValue> getValue, IComparer<TValue> comparer, SortingDirection dir) {
            if (dir == SortingDirection.Descending)
                return items.OrderByDescending(getValue, comparer);
            return dir == SortingDirection.Ascending ? items.OrderBy(getValue, comparer) : items;
        }

        internal static IReadOnlyList<T> AsIReadOnlyList<T>(this IEnumerable<T> objects) {
            return objects as IReadOnlyList<T> ?? AsList(objects).AsReadOnly();
        }

        #region arithmetic functions

        internal static double? Add(this double? d1, double? d2) {
            if (d1 == null && d2 == null) {
                return null;
            }
            else {
                // A single null is treated as zero, so 5 + null gives 5; only two nulls give null.
                return (d1 ?? 0) + (d2 ?? 0);
            }
        }

        internal static double? Subtract(double? d1, double? d2) {
            if (d1 == null && d2 == null) {
                return null;
            }
            else {
                // Same rule as Add: null - 3 gives -3.
                return (d1 ?? 0) - (d2 ?? 0);
            }
        }

        internal static double? Multiply(double? d1, double? d2) {
            if (d1 == null || d2 == null) {
                return null;
            }
            else {
                return d1 * d2;
            }
        }

        /// <summary>
        /// We try to reflect the behaviour we see in an Excel formula as a VB function.
        /// i.e. a division of any number by zero gives an error, whereas
        /// a division by an empty cell gives an empty result.
        /// </summary>
        internal static double? Divide(this double? d1, double? d2) {
            if (d1 == null || d2 == null) {
                return null;
            }
            else {
                // Only a zero divisor throws; a null operand yields null before this check.
                if (d2 == 0) {
                    throw new DivideByZeroException();
                }

                return d1 / d2;
            }
        }

        /// <summary>
        /// We try to reflect the behaviour we see in an Excel formula as a VB function.
        /// i.e. a modulo by zero gives 0, whereas a modulo involving an empty cell
        /// gives an empty result.
        /// </summary>
        internal static double? Modulo(double? d1, double? d2) {
            if (d1 == null || d2 == null) {
                return null;
            }

            // Zero divisor returns 0 instead of the NaN that % would produce.
            if (d2 == 0) {
                return 0;
            }

            return d1 % d2;
        }

        internal static double? Pow(double? d1, double? d2) {
            if (d1 == null || d2 == null) {
                return null;
            }
            else if (d1 < 0) {
                return null;
            }
            else {
                return Math.Pow((double) d1, (double) d2);
            }
        }

        internal static double? Negate(double? d1) {
            // Lifted negation keeps null as null.
            return -d1;
        }

        #endregion arithmetic functions
    }
}
