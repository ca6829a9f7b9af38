/*
 * Compares lists element by element so that they can act as keys in hash-based collections,
 * delegating equality to the IList.Equals overloads and hashing to HashCodeExtensions.GetHashCode
 * with 17 and 31, passing the element comparer whenever one was given.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.Collections
{
    public class ArrayEqualityComparer<TList, TValue> : IEqualityComparer<TList> where TList : IList<TValue>
    {
        private readonly IEqualityComparer<TValue> _comparer;

        public ArrayEqualityComparer(IEqualityComparer<TValue> comparer)
        {
            _comparer = comparer;
        }

        /// <summary>
        /// Leaves _comparer null, so both methods fall back to each element's own Equals and
        /// hashing.
        /// </summary>
        public ArrayEqualityComparer()
        {
        }

        #region IEqualityComparer Members

        public bool Equals(TList x, TList y)
        {
            // The same instance, or two null references, counts as equal before any elements are
            // compared.
            if(object.ReferenceEquals(x, y))
            {
                return true;
            }

            if (_comparer != null)
            {
                return IList.Equals<TValue>(x, y, _comparer);
            }

            return IList.Equals<TValue>(x, y);
        }

        public int GetHashCode(TList obj)
        {
            if (_comparer != null)
            {
                return HashCodeExtensions.GetHashCode<TValue>(obj, _comparer, 17, 31);
            }

            return HashCodeExtensions.GetHashCode<TValue>(obj, 17, 31);
        }

        #endregion
    }
}
