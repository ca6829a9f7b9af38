/*
 * Declares how points are added to a series and bound to data, and builds enumeration on the
 * abstract Count and indexer alone. A back-end therefore only needs to give random access by
 * index, and foreach and LINQ then work over its points without further code.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// The abstract data points of a series; concrete back-ends add, bind and hold them.
    /// </summary>
    public abstract class DataPointCollection : IEnumerable<DataPoint>, IEquatable<DataPointCollection>
    {
        public abstract int AddXY(double xValue, double yValue);
        public abstract int AddXY(object xValue, params object[] yValue);
        public abstract int AddY(double yValue);
        public abstract int AddY(params object[] yValue);
        public abstract void DataBind(IEnumerable dataSource, string xField, string yFields, string otherFields);
        public abstract void DataBindXY(IEnumerable xValue, params IEnumerable[] yValues);
        public abstract void DataBindXY(IEnumerable xValue, string xField, IEnumerable yValue, string yFields);
        public abstract void DataBindY(params IEnumerable[] yValue);
        public abstract void DataBindY(IEnumerable yValue, string yFields);

        public abstract int Count { get; }

        public abstract DataPoint this[int index] { get; }

        public abstract bool Equals(DataPointCollection o);

        /// <summary>
        /// Count is read again on every step, so points added or removed during a foreach change
        /// how far the loop goes rather than ending it.
        /// </summary>
        public IEnumerator<DataPoint> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        /// <summary>
        /// The non-generic form that IEnumerable needs reuses the generic iterator.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
