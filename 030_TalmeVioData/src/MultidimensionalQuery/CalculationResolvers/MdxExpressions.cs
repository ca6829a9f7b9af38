/*
 * Wraps an array of MDX members as a tuple that can be read as a double, string, nullable bool,
 * object or cell value. Every one of those reads hands the tuple to the MdxFunctions instance
 * supplied at construction, so the tuple itself only holds its members and their text. NotATuple
 * is one shared sentinel per type pair, built with null functions and a null member array, whose
 * getters return null or default and whose members enumerate as empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using TalmeVio.Core;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
    // ReSharper disable once RedundantNameQualifier

    /// <summary> Represents a tuple where the components are <see cref="MdxMemberBase{TMember,TKey}"/>. </summary>
    [DebuggerDisplay("{Text}")]
    public class MdxTuple<TMember, TKey>
        : MdxDoubleExpression
            , IEnumerable<MdxMemberBase<TMember, TKey>>
            , IConvertibleToMdxSet
            , IMdxValueExpression<string>
            , IMdxValueExpression<bool?>
            , IMdxValueExpression<object>
            , IMdxCellValue
            where TMember : IMember<TKey>
            where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Shared evaluator; every value getter in MdxTuple passes this tuple to it, so it must be
        /// non-null for a real tuple.
        /// </summary>
        internal MdxFunctions<TMember, TKey> _funcs;

        /// <summary>
        /// Stores the array as given, without copying or checking it.
        /// </summary>
        internal MdxTuple(MdxFunctions<TMember, TKey> funcs, MdxMemberBase<TMember, TKey>[] tuple)
        {
            _funcs = funcs;
            Tuple = tuple;
        }

        /// <summary>
        /// The members in the order they were passed; Text and both enumerators read this array.
        /// </summary>
        internal MdxMemberBase<TMember, TKey>[] Tuple { get; private set; }

        /// <summary> Return a double value form this expression. </summary>
        /// <returns> This will only return values for leaf measures. </returns>
        public override double? GetValue()
        {
            return _funcs.GetDoubleValue(this);
        }
        CellInfo IMdxCellValue.GetCellValue()
        {
            return _funcs.GetValue(this);
        }

        /// <summary>
        /// Built from each member's Text, with ", " passed to StringExtensions.Join as the
        /// separator. It is virtual so NotATuple can supply fixed text without reading its null
        /// Tuple.
        /// </summary>
        internal virtual string Text => StringExtensions.Join(Tuple.Select(m => m.Text), ", ");

        /// <summary> Returns the text of this expression. </summary>
        public override string ToString()
        {
            return this.Text;
        }

        #region IEnumerable<MdxMemberBase<TDimension>> etc

        /// <summary> Enumerates the list of members in this tuple. </summary>
        public virtual IEnumerator<MdxMemberBase<TMember, TKey>> GetEnumerator()
        {
            // The cast selects the array's generic enumerator rather than its non-generic one.
            return ((IEnumerable<MdxMemberBase<TMember, TKey>>)this.Tuple).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Tuple.GetEnumerator();
        }
        #endregion IEnumerable<MdxMemberBase<TDimension>> etc

        #region Implementation Of IMdxValueExpression
        string IMdxValueExpression<string>.GetValue()
        {
            return _funcs.GetStringValue(this);
        }

        bool? IMdxValueExpression<bool?>.GetValue()
        {
            return _funcs.GetBoolValue(this);
        }

        object IMdxValueExpression<object>.GetValue()
        {
            return _funcs.GetObjectValue(this);
        }
        #endregion Implementation Of IMdxValueExpression
    }

    internal class NotATuple<TMember, TKey> : MdxTuple<TMember, TKey>
        , IMdxValueExpression<string>
        , IMdxValueExpression<bool?>
        , IMdxValueExpression<object>
        , IMdxCellValue
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Passes null functions and a null array to the base, which is why the value getters, Text
        /// and the generic enumerator are overridden below.
        /// </summary>
        private NotATuple() : base(default, default) { }


        /// <summary>
        /// Created once per closed generic type and reused.
        /// </summary>
        public static NotATuple<TMember, TKey> Instance { get; } = new NotATuple<TMember, TKey>();

        public override double? GetValue() => default;

        CellInfo IMdxCellValue.GetCellValue() => null;


        string IMdxValueExpression<string>.GetValue() => null;

        bool? IMdxValueExpression<bool?>.GetValue() => default;

        object IMdxValueExpression<object>.GetValue() => null;

        internal override string Text => "NotATuple";

        public override IEnumerator<MdxMemberBase<TMember, TKey>> GetEnumerator()
        {
            // Yields no members instead of reading the null Tuple.
            return Enumerable.Empty<MdxMemberBase<TMember, TKey>>().GetEnumerator();
        }
    }
}
