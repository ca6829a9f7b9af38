using System;
using System.Collections.Generic;
using System.Linq;
using NReco.PivotData;

namespace TalmeVio.Data.PivotTable.Comparers
{
    /// <summary>
    /// Sorts days of the week, starting from a given first day of the week
    /// </summary>
    public class DayOfWeekComparer : IComparer<DayOfWeek>, IComparer<object>
    {
        /// <summary>
        /// Days before the first day of the week are moved up by 7. With Monday first, Sunday gets
        /// rank 7 and comes last, while Monday gets rank 1.
        /// </summary>
        public static int Rank(DayOfWeek firstDayOfWeek, DayOfWeek x)
        {
            // Sunday is 0 , Saturday is 6
            return (int)x + ((int)x < (int)firstDayOfWeek ? 7 : 0);
        }

        public static int Compare(DayOfWeek firstDayOfWeek, DayOfWeek x, DayOfWeek y)
        {
            return Rank(firstDayOfWeek, x).CompareTo(Rank(firstDayOfWeek, y));
        }

        private DayOfWeek firstDayOfWeek;

        public DayOfWeekComparer(DayOfWeek firstDayOfWeek)
        {
            this.firstDayOfWeek = firstDayOfWeek;
        }
        public int Compare(DayOfWeek x, DayOfWeek y)
        {
            return Compare(this.firstDayOfWeek, x, y);
        }

        public int Compare(object x, object y)
        {
            // A null or non-DayOfWeek value falls back to natural key ordering.
            if (x is DayOfWeek? && y is DayOfWeek? && ((DayOfWeek?)x).HasValue && ((DayOfWeek?)y).HasValue)
                return Compare((DayOfWeek)x, (DayOfWeek)y);
            else
                return NaturalSortKeyComparer.Instance.Compare(x, y);
        }
    }

    // Puts the total before or after the other members
    internal class HierarchyComparer : IComparer<object>
    {
        private IComparer<object> _memberComparer;
        private bool _parentsBeforeChildren;

        public HierarchyComparer(IComparer<object> memberComparer, bool parentsBeforeChildren)
        {
            this._memberComparer = memberComparer;
            this._parentsBeforeChildren = parentsBeforeChildren;
        }

        public int Compare(object x, object y)
        {
            if (x == Key.Empty && y == Key.Empty)
                return 0;

            if (x == Key.Empty)
                return this._parentsBeforeChildren ? -1 : 1;

            if (y == Key.Empty)
                return this._parentsBeforeChildren ? 1 : -1;

            return this._memberComparer.Compare(x, y);
        }

    }

    /// <summary>
    /// This comparitor would take two objects, apply a mapping to them and then call an underlying comparer to 
    /// establish the order.
    /// 
    /// For example, suppose we have a member that was described as [1,2,3,4] and [1,4,3,2] 
    /// This comparer could be constructed with a mapping {4,2,3,1} and an underlying dictionary comparer, which would then order them
    /// [1,4,3,2] and [1,2,3,4] by comparing the mapped values
    /// </summary>
    internal class MappedDataComparer : IComparer<object>
    {
        private Dictionary<object, object> _mapper;
        private IComparer<object> _comparer;

        internal MappedDataComparer(Dictionary<object, object> mapper)
            : this(mapper, NaturalSortKeyComparer.Instance)
        {
        }

        internal MappedDataComparer(Dictionary<object, object> mapper, IComparer<object> comparer)
        {
            this._mapper = mapper;
            this._comparer = comparer;
        }

        /// <summary>
        /// Both values must be keys in the mapper, otherwise the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        public int Compare(object x, object y)
        {
            var v1 = this._mapper[x];
            var v2 = this._mapper[y];

            return this._comparer.Compare(v1, v2);
        }
    }
}
