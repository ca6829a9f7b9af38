/*
 * Adds recursive walking and searching over linked reports. Each method hands the generic helpers
 * in TalmeVio.Collections.IEnumerableExtensions a GetChildren function that yields
 * ChildLinkedReports.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Resources;

namespace TalmeVio.Model
{
    public static class LinkedReportExtensions
    {
        public static IEnumerable<ILinkedReport> AllRecursive(this IEnumerable<ILinkedReport> objs)
        {
            return TalmeVio.Collections.IEnumerableExtensions.AllRecursive(objs, GetChildren);
        }

        /// <summary>
        /// Same search as the overload below, but also passes back through parentReport whatever
        /// the generic helper assigns.
        /// </summary>
        public static ILinkedReport FindRecursive(this IEnumerable<ILinkedReport> objs, Predicate<ILinkedReport> predicate,
            out ILinkedReport parentReport)
        {
            return TalmeVio.Collections.IEnumerableExtensions.FindRecursive(objs, predicate, out parentReport, GetChildren);
        }

        public static ILinkedReport FindRecursive(this IEnumerable<ILinkedReport> objs, Predicate<ILinkedReport> predicate)
        {
            return TalmeVio.Collections.IEnumerableExtensions.FindRecursive(objs, predicate, GetChildren);
        }

        /// <summary>
        /// Supplies the child step for every traversal; the helpers descend through whatever
        /// ChildLinkedReports returns.
        /// </summary>
        private static IEnumerable<ILinkedReport> GetChildren(ILinkedReport lr)
        {
            return lr.ChildLinkedReports;
        }
    }
}
