/*
 * Applies report set functions (subset groupings, aggregate members, sorts and searches) to the
 * members of one dimension, and passes any function it doesn't handle to the base class. Member
 * values come from the shared convertor's aggregates for a slice and outer tuple. The same
 * convertor creates and registers the calculated members that groupings and aggregates return.
 * Sorts that keep the hierarchy need the incoming members in hierarchical order, with each
 * ancestor directly followed by its descendants, and they reorder siblings level by level through
 * recursion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.MultidimensionalQuery.CalculationResolvers;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery.Convertors
{
    internal class MemberSetFunctionConvertor<TMember, TKey> : SetFunctionConvertorBase<TMember, TKey, TMember> where TMember : IMember<TKey> where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Dimension whose aggregates are looked up and whose unique name is passed when building
        /// member unique names in searches.
        /// </summary>
        internal Dimension Dimension { get; private set; }

        public MemberSetFunctionConvertor(
            ReportToTupleQueryConvertor<TMember, TKey> convertor,
            Dimension dim,
            SetFunctionCollection setFunctions)
            : base(convertor, setFunctions)
        {
            Dimension = dim;
        }

        /// <summary>
        /// Set comparisons made by the base class, such as the CombineSets exclusion in subset
        /// grouping, identify members with the shared convertor's equality comparer.
        /// </summary>
        protected override IEqualityComparer<TMember> SetTypeEqualityComparer => _convertor.MemberEqualityComparer;

        protected override Dictionary<TMember, object> GetItemValueLookup(DimensionCollection slice, TMember[] outer)
        {
            return _convertor.GetAggregates(Dimension, slice, outer);
        }

        protected override IEnumerable<(TMember member, double? number)> GetItemNumbers(IEnumerable<TMember> members, DimensionCollection slice, TMember[] outer)
        {
            // The lookup is fetched once, when the method is called, not per member; a member
            // missing from it gets a null number.
            var aggregates = GetItemValueLookup(slice, outer);
            return members.Select(mem =>
            {
                aggregates.TryGetValue(mem, out var val);
                // The as double? cast only accepts boxed doubles, so a value held as a boxed int
                // such as 5, or a string, yields null rather than a converted number.
                return (mem, val as double?);
            });
        }

        protected override IEnumerable<(TMember member, string text)> GetItemTexts(IEnumerable<TMember> members, DimensionCollection slice, TMember[] outer)
        {
            var aggregates = GetItemValueLookup(slice, outer);
            return members.Select(mem =>
            {
                aggregates.TryGetValue(mem, out var val);
                // Strings pass through unchanged; any other non-null value is converted with CStr,
                // and a member absent from the lookup gets null text.
                if (val is string text)
                {
                    return (mem, text);
                }
                return (mem, val != null ? MdxVbaFunctions.CStr(val).GetValue() : null);
            });
        }

        protected override IEnumerable<TMember> ApplySetFunction(IEnumerable<TMember> members, SetFunction func, TMember[] outer)
        {
            // Subset groupings and aggregate members produce calculated members through the
            // convertor; every other function type goes to the base implementation.
            if (func is SubsetGrouping subsetGroup)
            {
                return ApplySubsetGrouping(members, subsetGroup, outer);
            }
            else if (func is AggregateSetMember agg)
            {
                return ApplyAggregate(members, agg);
            }
            return base.ApplySetFunction(members, func, outer);
        }

        /// <summary>
        /// Because this is an iterator, none of its steps, including registering the calculated
        /// member, run until the result is enumerated, and they run again on each new enumeration.
        /// </summary>
        private IEnumerable<TMember> ApplySubsetGrouping(IEnumerable<TMember> members, SubsetGrouping subsetGrp, TMember[] outer)
        {
            // Members are materialized once because ranking, filtering and the exclusion below all
            // read them.
            var allMembers = members.AsList();
            IEnumerable<TMember> grouped;
            switch (subsetGrp.Type)
            {
                case SubsetGrouping.SubsetGroupingTypes.Ranking:
                    grouped = ApplyRank(allMembers, subsetGrp.Ranking, outer);
                    break;
                case SubsetGrouping.SubsetGroupingTypes.Filter:
                    grouped = ApplyFilter(allMembers, subsetGrp.Filter, outer);
                    break;
                case SubsetGrouping.SubsetGroupingTypes.Custom:
                    // Custom groupings resolve their own selections without data, so their members
                    // are not drawn from the incoming set.
                    var selectedMems = new DimensionConvertor<TMember, TKey>(_convertor, subsetGrp.CustomSelections);
                    selectedMems.ResolveSelectionsWithoutData();
                    grouped = selectedMems.GetMembers(null);
                    break;
                default:
                    throw new NotImplementedException("Can not create SubsetGrouping of type " + subsetGrp.Type.ToString());
            }
            var groupedSet = grouped.AsList();
            // notMembers holds the incoming members outside the grouped set; for members A, B, C,
            // D with grouped B, D it is A, C.
            var notMembers = CombineSets(allMembers, groupedSet, SetFunctionCombinationModes.Exclude).AsList();
            TMember others = _convertor.CreateCalculatedMember(subsetGrp.AggregateMemberCaption);
            List<TMember> visibleMembers;
            List<TMember> contributors;
            // With GroupSubset the grouped members are folded into the calculated member and the
            // rest stay visible; otherwise the reverse. For A, B, C, D grouped as B, D:
            // GroupSubset shows A, C plus a member aggregating B, D; otherwise B, D plus one
            // aggregating A, C.
            if (subsetGrp.GroupSubset)
            {
                visibleMembers = notMembers;
                contributors = groupedSet;
            }
            else
            {
                visibleMembers = groupedSet;
                contributors = notMembers;
            }
            // The grouping's own aggregate function wins; the dimension's is the fallback.
            var calcAgg = subsetGrp.AggregateFunction ?? Dimension.AggregateFunction;
            _convertor.RegisterCalculatedMember(others, contributors, calcAgg);
            if (subsetGrp.GroupAtStart)
            {
                yield return others;
                foreach (var mem in visibleMembers)
                {
                    yield return mem;
                }
            }
            else
            {
                foreach (var mem in visibleMembers)
                {
                    yield return mem;
                }
                yield return others;
            }
        }

        /// <summary>
        /// Runs eagerly, unlike subset grouping: all incoming members are replaced by one
        /// calculated member registered with the given aggregate type, and the members enumerable
        /// is handed to registration as is.
        /// </summary>
        private IEnumerable<TMember> ApplyAggregate(IEnumerable<TMember> members, AggregateSetMember agg)
        {
            var mem = _convertor.CreateCalculatedMember(agg.Caption);
            _convertor.RegisterCalculatedMember(mem, members, agg.Type);
            return new[] { mem };
        }

        protected override IEnumerable<TMember> ApplySort(IEnumerable<TMember> members, Sorting sort, TMember[] outer)
        {
            // Caption, key and property sorts either keep each member under its ancestor or order
            // the flat list. A value sort is handled here only when the hierarchy is kept;
            // otherwise it falls to the base class, as do types not listed.
            switch (sort.Type)
            {
                case SortingType.Caption:
                    var cmp = _convertor.CaptionComparer;
                    if (sort.PreserveHierarchy)
                    {
                        return SortPreserveHierarchy(members, x => x.Caption, cmp, sort.Direction.Value);
                    }
                    return members.AddOrderBy(x => x.Caption, cmp, sort.Direction.Value);
                case SortingType.MemberKey:
                    var keyCmp = _convertor.KeyComparer;
                    if (sort.PreserveHierarchy)
                    {
                        return SortPreserveHierarchy(members, x => x.Key, keyCmp, sort.Direction.Value);
                    }
                    return members.AddOrderBy(x => x.Key, keyCmp, sort.Direction.Value);
                case SortingType.Value:
                    //if we need hierarchy and sort in one step here, we need to be able to get the value from any level.
                    //we either need to do this somehow up front, or always query whole sets, or do it in separate calls
                    if (sort.PreserveHierarchy)
                    {
                        // Values come from the aggregates for the sort's own slice and the outer
                        // tuple, fetched once before sorting.
                        var memValues = this.GetItemValueLookup(sort.Slice, outer);
                        var cmpVal = _convertor.CreateObjectComparer();
                        return SortPreserveHierarchy(members, x => GetItemVal(x, memValues), cmpVal, sort.Direction.Value);
                    }
                    break;
                case SortingType.Hierarchize:
                    // Descending is not a reversal here: members are sorted ascending by
                    // HierarchizePostOrder instead of HierarchizeOrder.
                    if (sort.Direction.Value == SortingDirection.Ascending)
                    {
                        return members.AddOrderBy(x => x.HierarchizeOrder, SortingDirection.Ascending);
                    }
                    else
                    {
                        return members.AddOrderBy(x => x.HierarchizePostOrder, SortingDirection.Ascending);
                    }
                case SortingType.Property:
                    var cmpProp = _convertor.CreateObjectComparer();
                    var sortProp = sort.Property.Value;
                    // No property name means no sorting; members come back in their incoming
                    // order.
                    if (sortProp == null)
                    {
                        return members;
                    }
                    if (sort.PreserveHierarchy)
                    {
                        return SortPreserveHierarchy(members, x => GetProperty(x, sortProp), cmpProp, sort.Direction.Value);
                    }
                    return members.AddOrderBy(x => GetProperty(x, sortProp), cmpProp, sort.Direction.Value);
            }
            return base.ApplySort(members, sort, outer);
        }

        private object GetProperty(TMember mem, string prop)
        {
            // Members without a property bag, or lacking the property, sort with a null value.
            if (mem.Properties != null && mem.Properties.TryGetValue(prop, out var val))
            {
                return val;
            }
            return null;
        }

        private IEnumerable<TMember> SortPreserveHierarchy<TValue>(IEnumerable<TMember> items, Func<TMember, TValue> getValue,
            IComparer<TValue> comparer, SortingDirection dir)
        {
            // The sequence is copied to an array so the recursive partitioning can address ranges
            // by index.
            var itemArr = items.ToArray();
            return PartitionAndSort(itemArr, 0, itemArr.Length, getValue, comparer, dir);
        }

        private IEnumerable<TMember> PartitionAndSort<TValue>(TMember[] items, int from, int count, Func<TMember, TValue> getValue,
             IComparer<TValue> comparer, SortingDirection dir)
        {
            // Top-level items of the range are ordered by their own value, and each is followed by
            // its descendants, sorted the same way one level down through recursion.
            var partitions = Partition(items, from, count);
            partitions = partitions.Order(mem => getValue(mem.ancestor), comparer, dir);
            foreach (var partition in partitions)
            {
                yield return partition.ancestor;
                if (partition.descCount > 0)
                {
                    foreach (var mem in PartitionAndSort(items, partition.ancestorIndex + 1, partition.descCount, getValue, comparer, dir))
                    {
                        yield return mem;
                    }
                }
            }
        }

        /// <summary>
        /// Splits items[from..from+count) into runs, each an item followed by the next items with a
        /// higher LevelNumber; a run ends at an item whose level is equal or lower. Levels 1, 2, 2,
        /// 1, 2 from 0 with count 5 give (item 0, index 0, 2 descendants) and (item 3, index 3, 1
        /// descendant).
        /// </summary>
        private IEnumerable<(TMember ancestor, int ancestorIndex, int descCount)> Partition(TMember[] items, int from, int count)
        {
            // An empty range yields nothing, so items[from] is never read for it.
            if (count <= 0)
            {
                yield break;
            }
            int currMemPos = from;
            TMember currItem = items[currMemPos];
            int descCount = 0;
            // The loop runs one step past the range so the last run is yielded at i == from +
            // count without reading items there.
            for (int i = from + 1; i < from + count + 1; i++)
            {
                if (i == from + count)//last
                {
                    yield return (currItem, currMemPos, descCount);
                }
                else if (items[i].LevelNumber <= currItem.LevelNumber)
                {
                    yield return (currItem, currMemPos, descCount);
                    currMemPos = i;
                    currItem = items[currMemPos];
                    descCount = 0;
                }
                else
                {
                    descCount++;
                }
            }
        }

        protected override IEnumerable<TMember> ApplySearch(IEnumerable<TMember> members, Search search)
        {
            // Matching rule and case sensitivity come from the search settings; the property name
            // then picks how each member's text is produced.
            var searcPredicate = WildcardHelper.GetPredicate(search.SearchStringType);
            var comparer = WildcardHelper.GetCaseSensitivity(search.CaseSensitivity);

            Func<TMember, string> getMemText;

            if (search.Property == "MEMBER_CAPTION")
            {
                getMemText = m => m.Caption;
            }
            else if (search.Property == "MEMBER_NAME")
            {
                getMemText = m => m.Name;
            }
            else if (search.Property == "MEMBER_UNIQUE_NAME")
            {
                getMemText = m => _convertor.GetUniqueNameFromMember(Dimension.UniqueName, m);
            }
            else if (search.Property == "MEMBER_KEY")
            {
                getMemText = GetKey;
            }
            else if (search.Property == "PARENT_UNIQUE_NAME")
            {
                getMemText = m =>
                {
                    // Parent is cast through object to TMember; a parent the convertor reports as
                    // null gives null text.
                    var parent = (TMember)(object)m.Parent;
                    if (_convertor.IsNull(parent))
                    {
                        return null;
                    }
                    return _convertor.GetUniqueNameFromMember(Dimension.UniqueName, parent);
                };
            }
            else
            {
                // Any other name is read from the member's property bag, giving null when there is
                // no bag or no such property.
                getMemText = m =>
                {
                    if (m.Properties == null)
                    {
                        return null;
                    }
                    m.Properties.TryGetValue(search.Property, out var val);
                    return val?.ToString();
                };
            }

            string GetKey(TMember m)
            {
                // Formattable keys are written with the invariant culture, so a numeric key like
                // 1234.5 gives "1234.5" whatever the current culture.
                if (m.Key is IFormattable val)
                {
                    return val.ToString(null, CultureInfo.InvariantCulture);
                }
                else
                {
                    return m.Key.ToString();
                }
            }

            // A list of texts takes precedence over the single text. Blank entries are dropped, an
            // all-blank list leaves members unfiltered, and a member matches if any text matches.
            if (search.Texts?.Value != null)
            {
                var searchFor = search.Texts.Value.Where(x => !x.IsNullOrEmpty()).ToArray();
                if (searchFor.Length == 0)
                {
                    return members;
                }
                return members.Where(mem => searchFor.Any(
                    txt => searcPredicate(getMemText(mem), txt, comparer)
                    ));
            }
            else
            { //search only if the value has been set and is not empty
                var searchFor = search.Text.Value;
                if (searchFor.IsNullOrEmpty())
                {
                    return members;
                }
                return members.Where(mem => searcPredicate(getMemText(mem), searchFor, comparer));
            }
        }

        /// <summary>
        /// Produces the same culture-invariant key text as the MEMBER_KEY search.
        /// </summary>
        internal static string GetKeyText(TMember m)
        {
            if (m.Key is IFormattable val)
            {
                return val.ToString(null, CultureInfo.InvariantCulture);
            }
            else
            {
                return m.Key.ToString();
            }
        }
    }
}
