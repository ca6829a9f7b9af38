/*
 * Represents a set as a lazy sequence of tuples. Each constructor turns its input (a tuple, a
 * member, or mixed convertible items) into tuples through the shared MdxFunctions instance.
 * Enumeration drops tuples that IsNaT flags, so Count and Text see only the tuples that remain.
 * The + and * operators hand off to that instance's distinct Union and its Crossjoin. Converting
 * to a double expression works only when TryGetOnly returns a tuple.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TalmeVio.Collections;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{

    [DebuggerDisplay("{Text}")]
    public class MdxSet<TMember, TKey> : IEnumerable<MdxTuple<TMember, TKey>>
        , IConvertibleToMdxSet
        where TKey : IEquatable<TKey>
        where TMember : IMember<TKey>
    {
        /// <summary>
        /// Both + and * use the left operand's instance, even when the two sets were built with
        /// different ones.
        /// </summary>
        internal MdxFunctions<TMember, TKey> _funcs;
        readonly IEnumerable<MdxTuple<TMember, TKey>> _tuples;

        internal MdxSet(MdxFunctions<TMember, TKey> funcs)
        {
            _funcs = funcs;
            _tuples = Array.Empty<MdxTuple<TMember, TKey>>();
        }

        internal MdxSet(MdxFunctions<TMember, TKey> funcs, IEnumerable<MdxTuple<TMember, TKey>> tuples)
        {
            _funcs = funcs;
            _tuples = tuples;
        }

        internal MdxSet(MdxFunctions<TMember, TKey> funcs, MdxTuple<TMember, TKey> tuple)
        {
            _funcs = funcs;
            // The cast picks the member-sequence overload, which wraps the existing tuple instead
            // of building a new one.
            _tuples = ToTuples(funcs, (IEnumerable<MdxMemberBase<TMember, TKey>>)tuple);
        }

        internal MdxSet(MdxFunctions<TMember, TKey> funcs, MdxMemberBase<TMember, TKey> member)
        {
            _funcs = funcs;
            _tuples = ToTuples(funcs, member);
        }

        internal MdxSet(MdxFunctions<TMember, TKey> funcs, IEnumerable<IConvertibleToMdxSet> items)
        {
            _funcs = funcs;
            _tuples = ToTuples(funcs, items);
        }

        private static IEnumerable<MdxTuple<TMember, TKey>> ToTuples(MdxFunctions<TMember, TKey> funcs, IEnumerable<IConvertibleToMdxSet> items)
        {

            var tuples = Enumerable.Empty<MdxTuple<TMember, TKey>>();
            // Concat only chains sequences, so items are not enumerated here. Null items are
            // skipped, and an unsupported type throws at once when the set is constructed. Sets,
            // as tuple sequences, are tested first, so they are joined as they are.
            foreach (var i in items)
            {
                if (i != null)
                {
                    if (i is IEnumerable<MdxTuple<TMember, TKey>> it)
                        tuples = tuples.Concat(it);
                    else if (i is IEnumerable<MdxMemberBase<TMember, TKey>> e)
                        tuples = tuples.Concat(ToTuples(funcs, e));
                    else if (i is MdxMemberBase<TMember, TKey> m)
                        tuples = tuples.Concat(ToTuples(funcs, m));
                    else
                        throw new NotImplementedException("Unknown type for ToTuples " + i.GetType().FullName);
                }
            }
            return tuples;
        }

        private static IEnumerable<MdxTuple<TMember, TKey>> ToTuples(MdxFunctions<TMember, TKey> funcs, IEnumerable<MdxMemberBase<TMember, TKey>> tuple)
        {
            // A plain member sequence is copied into a new tuple, and the result is always a
            // single-tuple sequence.
            return new[] { tuple as MdxTuple<TMember, TKey> ?? funcs.XL3MdxTuple(tuple.ToArray()) };
        }

        private static IEnumerable<MdxTuple<TMember, TKey>> ToTuples(MdxFunctions<TMember, TKey> funcs, MdxMemberBase<TMember, TKey> member)
        {
            // A null-reference member yields an empty set rather than a set holding one tuple.
            return MdxValueExpression.IsNullRef(member) ? Array.Empty<MdxTuple<TMember, TKey>>() : new[] { funcs.XL3MdxTuple(member) };
        }

        internal string Text => $"MdxSet of {this.Count()} tuples";

        public override string ToString() => Text;

        /// <summary>
        /// The parentheses call LINQ's Count, which re-enumerates the whole chain, NaT filter
        /// included, on every access.
        /// </summary>
        public int Count => this.Count();

        public static implicit operator MdxDoubleExpression(MdxSet<TMember, TKey> set)
        {

            if (set.TryGetOnly(out var tuple))
                return tuple;
            throw new InvalidOperationException("Cannot convert a set with many tuples to a value.");
        }

        public static MdxSet<TMember, TKey> operator +(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2) => set1._funcs.Union(set1, set2, SetOperatorFlags.DISTINCT);
        public static MdxSet<TMember, TKey> operator *(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2) => set1._funcs.Crossjoin(set1, set2);

        /// <summary>
        /// NaT tuples stay in _tuples but are filtered out each time the set is enumerated.
        /// </summary>
        public IEnumerator<MdxTuple<TMember, TKey>> GetEnumerator() => _tuples.Where(t => !MdxFunctions<TMember, TKey>.IsNaT(t)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    };
}
