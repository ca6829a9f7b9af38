/*
 * Applies a report's set functions to the member tuples of one axis, where each tuple is a TMember
 * array. Numeric and text values for each tuple come from the parent convertor's aggregates for
 * this axis and the given slice. A missing tuple gets a null value. Sorting by caption, member key
 * or hierarchy order is done here with a position-by-position tuple comparer. Every other sort
 * type goes to the base class, and a sort that asks to preserve the hierarchy throws.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery.CalculationResolvers;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery.Convertors
{
	/// <summary>
	/// Operations on TMember[] arrays (the Axes and Aggregate member arrays from <see cref="ReportToTupleQueryConvertor">)
	/// </summary>
	/// <typeparam name="TMember">Member type</typeparam>
	/// <typeparam name="TKey">Key type</typeparam>
	internal class AxisSetFunctionConvertor<TMember, TKey> : SetFunctionConvertorBase<TMember, TKey, TMember[]> where
		TMember : IMember<TKey> where
		TKey : IEquatable<TKey>
	{
		public Axis Axis
		{
			get; private set;
		}


		public AxisSetFunctionConvertor(ReportToTupleQueryConvertor<TMember, TKey> convertor, Axis axis, SetFunctionCollection setFunctions) :
			base(convertor, setFunctions)
		{
			Axis = axis;
		}

		protected override IEqualityComparer<TMember[]> SetTypeEqualityComparer
		{
			get { return _convertor.MemberArrayEqualityComparer; }
		}

		/// <summary>
		/// Apply set functions to an enumeration of TMember arrays
		/// </summary>
		public IEnumerable<TMember[]> ApplySetFunctions(IEnumerable<TMember[]> tuples)
		{
			// The outer tuple is null here, and this class's lookup overrides ignore the outer
			// argument.
			return ApplySetFunctions(tuples, null);
		}

		protected override Dictionary<TMember[], object> GetItemValueLookup(DimensionCollection slice, TMember[] outer)
		{
			return _convertor.GetAggregates(Axis, slice);
		}

		protected override IEnumerable<(TMember[], double?)> GetItemNumbers(IEnumerable<TMember[]> tuples, DimensionCollection slice, TMember[] outer)
		{
			Dictionary<TMember[], object> aggregates = GetItemValueLookup(slice, outer);
			// A tuple with no aggregate gets null. So does any value that is not a boxed double:
			// for example, a boxed int gives null, while 3.5 gives 3.5.
			return tuples.Select(tup => { aggregates.TryGetValue(tup, out object o); return (tup, o as double?); });
		}

		protected override IEnumerable<(TMember[], string)> GetItemTexts(IEnumerable<TMember[]> tuples, DimensionCollection slice, TMember[] outer)
		{
			Dictionary<TMember[], object> aggregates = GetItemValueLookup(slice, outer);
			// A string value is used as it is, any other non-null value is converted with CStr,
			// and a missing aggregate gives null.
			return tuples.Select(tup => { aggregates.TryGetValue(tup, out object o); string s = o as string ?? (o != null ? MdxVbaFunctions.CStr(o).GetValue() : null); return (tup, s); });
		}

		protected override IEnumerable<TMember[]> ApplySort(IEnumerable<TMember[]> tuples, Sorting sort, TMember[] outer)
		{
			if (sort.PreserveHierarchy)
			{
				throw new InvalidOperationException("PreserveHierarchy not supported");
			}

			switch (sort.Type)
			{
			case SortingType.Caption:
				StringComparer captionComparer = _convertor.CaptionComparer;
				TupleComparer<string> capsort = new TupleComparer<string>(m => m.Caption, captionComparer);
				return tuples.AddOrderBy(tup => tup, capsort, sort.Direction.Value);

			case SortingType.MemberKey:
				IComparer<TKey> keyComparer = _convertor.KeyComparer;
				TupleComparer<TKey> keysort = new TupleComparer<TKey>(m => m.Key, keyComparer);
				return tuples.AddOrderBy(tup => tup, keysort, sort.Direction.Value);

			case SortingType.Hierarchize:
				// Descending hierarchize order is not a reversal: it sorts ascending by the
				// post-order number, so children come before their parents.
				TupleComparer<int> horder = sort.Direction.Value == SortingDirection.Ascending ?
					new TupleComparer<int>(m => m.HierarchizeOrder, Comparer<int>.Default) :
					new TupleComparer<int>(m => m.HierarchizePostOrder, Comparer<int>.Default);
				return tuples.AddOrderBy(tup => tup, horder, SortingDirection.Ascending);

			default:
				return base.ApplySort(tuples, sort, outer);
			}
		}

		private class TupleComparer<T> : IComparer<TMember[]>
		{
			private Func<TMember, T> _getProp;
			private IComparer<T> _comparer;

			public TupleComparer(Func<TMember, T> getProp, IComparer<T> comparer)
			{
				_getProp = getProp;
				_comparer = comparer;
			}

			public int Compare(TMember[] tup1, TMember[] tup2)
			{
				// The first position whose values differ decides the result. For captions
				// ["A","X"] and ["A","Y"], position 0 ties and position 1 decides. The loop runs
				// over tup1's length, so tup2 must be at least that long.
				for (int i = 0; i < tup1.Length; i++)
				{
					T key1 = _getProp(tup1[i]), key2 = _getProp(tup2[i]);
					int c = _comparer.Compare(key1, key2);
					if (c != 0) { return c; }
				}
				return 0;
			}
		}
	}
}
