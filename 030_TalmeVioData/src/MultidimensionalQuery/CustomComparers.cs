/*
 * Comparers for members and keys. Three equality comparers treat two nulls as equal, a null and a
 * non-null as different, and otherwise compare keys. The ordering comparers cover hierarchy order
 * and subtotal placement. The two hierarchize comparers are singletons reached through Instance,
 * because their constructors are private.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery
{

    class KeyEqualityComparer<TKey> : IEqualityComparer<TKey>
        where TKey : IEquatable<TKey>
    {
        public bool Equals(TKey x, TKey y)
        {
            var x_null = x == null;
            var y_null = y == null;

            if (x_null != y_null)
                return false;
            else if (x_null && y_null)
                return true;

            return x.Equals(y);
        }

        public int GetHashCode(TKey obj) => obj.GetHashCode();
    }

    /// <summary>
    /// Two members are equal when their keys are equal, whatever other data they carry, so
    /// dictionaries using this comparer merge members that share a key.
    /// </summary>
    class MemberKeyEqualityComparer<TMember, TKey> : IEqualityComparer<TMember>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        public bool Equals(TMember x, TMember y)
        {
            var x_null = x == null;
            var y_null = y == null;

            if (x_null != y_null)
                return false;
            else if (x_null && y_null)
                return true;

            return x.Key.Equals(y.Key);
        }

        public int GetHashCode(TMember obj) => obj.Key.GetHashCode();
    }

    /// <summary>
    /// Same key rule as the member comparer, applied to the member wrapped by each MemberInfo.
    /// </summary>
    class MemberInfoKeyEqualityComparer<TMember, TKey> : IEqualityComparer<MemberInfo<TMember>>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        public bool Equals(MemberInfo<TMember> x, MemberInfo<TMember> y)
        {
            var x_null = x == null;
            var y_null = y == null;

            if (x_null != y_null)
                return false;
            else if (x_null && y_null)
                return true;

            return x.Member.Key.Equals(y.Member.Key);
        }

        public int GetHashCode(MemberInfo<TMember> obj) => obj.Member.Key.GetHashCode();
    }

    class MemberHierarchizeOrderComparer<TMember, TKey> : IComparer<TMember>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        public static MemberHierarchizeOrderComparer<TMember, TKey> Instance { get; } = new MemberHierarchizeOrderComparer<TMember, TKey>();

        private MemberHierarchizeOrderComparer() { }

        /// <summary>
        /// Orders by the stored HierarchizeOrder value; the comparer itself does no tree walking.
        /// </summary>
        public int Compare(TMember x, TMember y)
        {
            return x.HierarchizeOrder.CompareTo(y.HierarchizeOrder);
        }
    }

    class MemberHierarchizePostOrderComparer<TMember, TKey> : IComparer<TMember>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        public static MemberHierarchizePostOrderComparer<TMember, TKey> Instance { get; } = new MemberHierarchizePostOrderComparer<TMember, TKey>();

        private MemberHierarchizePostOrderComparer() { }

        public int Compare(TMember x, TMember y)
        {
            // Same as the pre-order comparer, but uses HierarchizePostOrder.
            return x.HierarchizePostOrder.CompareTo(y.HierarchizePostOrder);
        }
    }

    public abstract class MemberAndSubtotalOrderComparer<TMember, TKey> : IComparer<TMember>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        private IComparer<TMember> _memberComparer;

        protected MemberAndSubtotalOrderComparer(IComparer<TMember> memberComparer)
        {
            _memberComparer = memberComparer;
        }

        /// <summary>
        /// A subtotal member goes ahead of or behind all ordinary members according to its own
        /// InsertBefore flag, and two subtotals compare equal, so a stable sort keeps their
        /// relative order. Example: if x is a subtotal with InsertBefore false and y is ordinary,
        /// the result is 1 and x sorts after y. Pairs of ordinary members fall through to the
        /// wrapped comparer.
        /// </summary>
        public int Compare(TMember x, TMember y)
        {
            var x_subtotal = IsSubTotal(x, out Subtotal x_sub);
            var y_subtotal = IsSubTotal(y, out Subtotal y_sub);

            if (x_subtotal && y_subtotal) return 0;

            if (x_subtotal) return x_sub.InsertBefore ? -1 : 1;
            if (y_subtotal) return y_sub.InsertBefore ? 1 : -1;

            return _memberComparer.Compare(x, y);
        }

        /// <summary>
        /// Derived classes decide which members are subtotals and supply the Subtotal whose
        /// InsertBefore is consulted.
        /// </summary>
        protected abstract bool IsSubTotal(TMember member, out Subtotal subtotal);
    }
}
