/*
 * An abstract collection of series addressed by position or by name. Derived classes supply
 * storage and every add, insert and remove operation. The base class supplies enumeration and
 * position lookup, both built on Count and the integer indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Design;
using TalmeVio.Xml.Serialization;
using System.Drawing.Imaging;

namespace TalmeVio.Model.Charting
{
    public abstract class SeriesCollection : IEnumerable<Series>, IEquatable<SeriesCollection>
    {
        #region Implement IEnumerator<Series>

        public IEnumerator<Series> GetEnumerator()
        {
            // Count and the indexer are read on every step. Adding or removing series during
            // enumeration therefore changes what is yielded, with no exception raised.
            for (int i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region Implement IEquatable<SeriesCollection>

        public abstract bool Equals(SeriesCollection o);

        #endregion

        public abstract Series Add(string Name);

        public abstract Series Insert(int index, string Name);

        public abstract void Add(Series series);

        public abstract void Insert(int index, Series series);

        public abstract int Count { get; }

        public abstract bool Remove(Series item);

        public abstract void RemoveAt(int index);

        public abstract Series this[int index] { get; }

        public abstract Series this[string Name] { get; }

        public abstract bool TryGetSeries(string Name, out Series ser);

        /// <summary>
        /// The index of the series, or -1 when the collection does not hold it.
        /// </summary>
        public int IndexOf(Series series)
        {
            // Matches with Series.Equals as each derived series defines it. The result is the
            // first equal series, which need not be the same instance.
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Equals(series))
                    return i;
            }
            return -1;
        }

        public abstract void Clear();
    }
}
