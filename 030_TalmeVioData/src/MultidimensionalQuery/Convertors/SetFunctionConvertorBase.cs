/*
 * Applies a report's chain of set functions to a sequence of set items: sorting, ranking, search,
 * distinct, filtering, non-empty and subsets. The constructor flattens the chain into a list once.
 * Callers can then run the whole chain, or split it into a leading part that needs no cell data
 * and a remainder that does, passing the outer tuple members for value lookups. Derived classes
 * supply equality for the item type and the per-item values, numbers and texts that the
 * data-driven functions consume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using static TalmeVio.Data.ReportDefinition.Subset;

namespace TalmeVio.Data.MultidimensionalQuery.Convertors
{
	internal abstract class SetFunctionConvertorBase<TMember, TKey, TSetItem> :
		ConvertorBase<TMember, TKey>
		where TMember : IMember<TKey>
		where TKey : IEquatable<TKey>
	{
		/// <summary>
		/// Flattened from SetFunctions at construction and reused by every Apply method; the order
		/// follows the chain from the top collection downward.
		/// </summary>
		private readonly List<SetFunction> _setFunctions;

		internal SetFunctionCollection SetFunctions { get; private set; }

		protected abstract IEqualityComparer<TSetItem> SetTypeEqualityComparer { get; }

		public SetFunctionConvertorBase(
			ReportToTupleQueryConvertor<TMember, TKey> convertor,
			SetFunctionCollection setFunctions
		)
			: base(convertor)
		{
			SetFunctions = setFunctions;
			_setFunctions = GetSetFunctions(SetFunctions);

			AttachChildren();
		}

		private void AttachChildren()
		{
		}

		/// <summary>
		/// True only when every function in the chain can run without cell data; an empty chain
		/// yields true.
		/// </summary>
		internal bool CanResolveSetFunctionWithoutData()
			=> _setFunctions.All(CanResolveSetFunctionWithoutData);

		protected bool CanResolveSetFunctionWithoutData(SetFunction func)
		{
			// Cannot Rank or SortingValue without data, so check that we only have
			// non-NonEmpty and non-data set functions

			switch (func)
			{
				case Search _:
				case Subset _:
				case Distinct _:
					return true;
			}

			// Filter, Ranking, NonEmpty and value sorting fall through to false.
			if (func is Sorting sort && sort.Type != SortingType.Value)
			{
				return true;
			}

			return false;
		}

		// Break up the set functions into a list so can use them more efficiently
		protected List<SetFunction> GetSetFunctions(SetFunctionCollection funcs)
		{
			var result = new List<SetFunction>();
			// The walk continues only while a collection holds exactly one function. If A contains
			// B and B contains two functions, the result is [A, B] and the walk stops there.
			while (funcs.Count == 1)
			{
				var func = funcs[0];
				result.Add(func);
				funcs = func.SetFunctions;
			}

			return result;
		}

		// Stop as soon as we get a function that uses cell data
		internal IEnumerable<TSetItem> ApplySetFunctionsBeforeData(IEnumerable<TSetItem> members)
		{
			foreach (var func in _setFunctions)
			{
				// Only the leading run of data-free functions is applied here. Once a data-needing
				// function appears, it and everything after it is left to
				// ApplySetFunctionsAfterData, so the two calls together apply each function once,
				// in order.
				if (!CanResolveSetFunctionWithoutData(func))
				{
					break;
				}

				// outer is null here because none of these functions reads cell values.
				members = ApplySetFunction(members, func, null);
			}

			return members;
		}

		// Once we stop resolving without data, run all the functions
		internal IEnumerable<TSetItem> ApplySetFunctionsAfterData(IEnumerable<TSetItem> members, TMember[] outer)
		{
			var resolvingWithData = false;

			foreach (var func in _setFunctions)
			{
				if (resolvingWithData || !CanResolveSetFunctionWithoutData(func))
				{
					// Once set, the flag stays set, so data-free functions that follow a
					// data-needing one still run here.
					resolvingWithData = true;
					members = ApplySetFunction(members, func, outer);
				}
			}

			return members;
		}

		internal IEnumerable<TSetItem> ApplySetFunctions(IEnumerable<TSetItem> members, TMember[] outer)
		{
			foreach (var func in _setFunctions)
			{
				members = ApplySetFunction(members, func, outer);
			}

			return members;
		}

		/// <summary>
		/// Dispatches on the function's runtime type; an unrecognised type throws rather than
		/// passing the items through unchanged.
		/// </summary>
		protected virtual IEnumerable<TSetItem> ApplySetFunction(IEnumerable<TSetItem> members, SetFunction func, TMember[] outer)
		{
			if (func is Sorting sort)
			{
				return ApplySort(members, sort, outer);
			}
			else if (func is Ranking rank)
			{
				return ApplyRank(members, rank, outer);
			}
			else if (func is Search search)
			{
				return ApplySearch(members, search);
			}
			else if (func is Distinct _)
			{
				return ApplyDistinct(members);
			}
			else if (func is Filter filt)
			{
				return ApplyFilter(members, filt, outer);
			}
			else if (func is NonEmpty nonEmpty)
			{
				return ApplyNonEmpty(members, nonEmpty, outer);
			}
			else if (func is Subset subset)
			{
				return ApplySubset(members, subset);
			}
			else
			{
				throw new NotImplementedException("Can not apply " + func.GetType().FullName);
			}
		}

		protected IEnumerable<TSetItem> ApplyDistinct(IEnumerable<TSetItem> members)
			=> members.Distinct(SetTypeEqualityComparer);

		protected virtual IEnumerable<TSetItem> ApplySort(IEnumerable<TSetItem> members, Sorting sort, TMember[] outer)
		{
			if (sort.PreserveHierarchy)
			{
				throw new InvalidOperationException("PreserveHierarchy not supported");
			}

			switch (sort.Type)
			{
				case SortingType.Value:
					// Items absent from the lookup sort by a null value via GetItemVal;
					// sort.Direction must be set for value sorting.
					var memValues = GetItemValueLookup(sort.Slice, outer);
					var comparer = _convertor.CreateObjectComparer();

					return members.AddOrderBy(
						mem => GetItemVal(mem, memValues),
						comparer,
						sort.Direction.Value);

				case SortingType.Reverse:
					// Reverse only reorders and needs no values, which is why non-value sorts
					// count as data-free.
					return members.Reverse();

				default:
					throw new NotImplementedException("Can not sort for type " + sort.Type.ToString());
			}
		}

		protected abstract Dictionary<TSetItem, object> GetItemValueLookup(DimensionCollection slice, TMember[] outer);

		protected static object GetItemVal(TSetItem item, Dictionary<TSetItem, object> vals)
		{
			vals.TryGetValue(item, out var val);
			return val;
		}

		protected IEnumerable<TSetItem> ApplyRank(IEnumerable<TSetItem> members, Ranking rank, TMember[] outer)
		{
			// When requested, nulls and zeroes are dropped before ordering, then the first Count
			// entries are kept. For numbers 5, null and 3 with Top, Count 2 and ExcludeNulls, the
			// result is the items for 5 and 3.
			var values = GetItemNumbers(members, rank.Slice, outer);
			if (rank.ExcludeNulls)
			{
				values = values.Where(mv => mv.Item2.HasValue);
			}

			if (rank.ExcludeZeroes)
			{
				values = values.Where(mv => mv.Item2 != 0);
			}

			// IsTop and Count are read without null checks, so a ranking must have both set.
			if (rank.IsTop.Value)
			{
				values = values.OrderByDescending(mv => mv.Item2);
			}
			else
			{
				values = values.OrderBy(mv => mv.Item2);
			}

			return values.Take(rank.Count.Value).Select(mv => mv.Item1);
		}

		protected abstract IEnumerable<(TSetItem member, double? number)> GetItemNumbers(
			IEnumerable<TSetItem> members,
			DimensionCollection slice,
			TMember[] outer
		);

		protected IEnumerable<TSetItem> ApplyFilter(IEnumerable<TSetItem> members, Filter filt, TMember[] outer)
		{
			if (filt.RightDimensions.Count > 0)
			{
				throw new InvalidOperationException("Slice on value not supported");
			}

			// An empty text filter passes every item through and an invalid one removes all items.
			// Otherwise, an item is kept when its text matches any of the filter texts.
			if (filt.ValueComparisonType == Filter.ValueComparisonTypes.UseText)
			{
				var (texts, isEmpty, isInvalid) = filt.GetTextFilterInfo();
				if (isEmpty)
				{
					return members;
				}

				if (isInvalid)
				{
					return Enumerable.Empty<TSetItem>();
				}

				var searchPredicate = WildcardHelper.GetPredicate(filt.SearchType.Value);
				var comparer = WildcardHelper.GetCaseSensitivity(filt.CaseSensitivity.Value);

				return GetItemTexts(members, filt.LeftDimensions, outer)
					.Where(mt => texts.Any(txt => searchPredicate(mt.Item2, txt, comparer)))
					.Select(mt => mt.Item1);
			}
			else
			{
				var values = GetItemNumbers(members, filt.LeftDimensions, outer);

				// UseNull keeps empty items, UseValueOrNull keeps items that are empty or satisfy
				// the operation, and any other type applies the operation alone.
				var filtPred = filt.ValueComparisonType switch
				{
					Filter.ValueComparisonTypes.UseNull =>
						new Predicate<double?>(_convertor.IsEmpty),

					Filter.ValueComparisonTypes.UseValueOrNull =>
						CombineOr(new Predicate<double?>(_convertor.IsEmpty), GetValuePredicate(filt)),

					_ =>
						GetValuePredicate(filt),
				};

				return values.Where(mv => filtPred(mv.Item2)).Select(mv => mv.Item1);
			}
		}

		private static Predicate<double?> GetValuePredicate(Filter filt)
			=> NumericExtensions.GetPredicate(filt.FilterOperation.Value, filt.Value?.Value, filt.Value2?.Value);

		private static Predicate<double?> CombineOr(Predicate<double?> first, Predicate<double?> second)
			=> d => first(d) || second(d);

		protected abstract IEnumerable<(TSetItem member, string text)> GetItemTexts(
			IEnumerable<TSetItem> members,
			DimensionCollection slice,
			TMember[] outer
		);

		protected IEnumerable<TSetItem> ApplyNonEmpty(IEnumerable<TSetItem> members, NonEmpty nonEmpty, TMember[] outer)
		{
			var values = GetItemNumbers(members, nonEmpty.Slice, outer);
			// Emptiness is judged by the convertor's IsEmpty, the same test the UseNull filter
			// uses.
			return values.Where(mv => !_convertor.IsEmpty((mv.number))).Select(mv => mv.member);
		}

		/// <summary>
		/// Derived classes must override this before any Search function can be applied.
		/// </summary>
		protected virtual IEnumerable<TSetItem> ApplySearch(IEnumerable<TSetItem> members, Search search)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Head and unrecognised places take Count items, defaulting to 1. Middle skips Start
		/// (default 0) and then takes Count (default all remaining). Tail takes the last Count
		/// items (default 1).
		/// </summary>
		protected IEnumerable<TSetItem> ApplySubset(IEnumerable<TSetItem> members, Subset subset)
			=> subset.TakeFrom switch
			{
				TakeFromPlaces.Head =>
					members.Take(subset.Count?.Value ?? 1),

				TakeFromPlaces.Middle =>
					members
						.Skip(subset.Start?.Value ?? 0)
						.Take(subset.Count?.Value ?? int.MaxValue),

				TakeFromPlaces.Tail =>
					SkipToTail(
						members.AsIList(),
						subset.Count?.Value ?? 1),

				_ =>
					members.Take(subset.Count?.Value ?? 1),
			};

		/// <summary>
		/// For five items and a count of 2, this skips 3. When count exceeds the list length the
		/// skip amount is negative and skips nothing, so the whole list is returned.
		/// </summary>
		private static IEnumerable<TSetItem> SkipToTail(IList<TSetItem> list, int count)
			=> list.Skip(list.Count - count);
	}
}
