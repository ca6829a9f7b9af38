/*
 * Defines a legend by just its on/off switch and a Tag for caller data. Its collection can create
 * a legend by name or take one already built, clear them all, and be enumerated through its Count
 * and indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// An abstract chart legend; concrete back-ends hold the settings.
    /// </summary>
    public abstract class Legend : IEquatable<Legend>
    {
        public abstract bool Enabled { get; set; }

        public abstract object Tag { get; set; }

        public abstract bool Equals(Legend o);
    }

    /// <summary>
    /// The legends of a chart.
    /// </summary>
    public abstract class LegendCollection : IEnumerable<Legend>, IEquatable<LegendCollection>
    {
        /// <summary>
        /// Creates the legend and returns it for the caller to set up; the overload below adopts a
        /// legend that was built elsewhere.
        /// </summary>
        public abstract Legend Add(string Name);

        public abstract void Add(Legend legend);

        public abstract int Count { get; }

        public abstract Legend this[int index] { get; }

        public abstract void Clear();

        public abstract bool Equals(LegendCollection o);

        /// <summary>
        /// Count is read again on each step, so a Clear during a foreach ends the loop instead of
        /// running past the end.
        /// </summary>
        public IEnumerator<Legend> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
