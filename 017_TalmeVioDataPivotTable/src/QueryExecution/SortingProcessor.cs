/*
 * Orders members or tuples of one or more hierarchies according to a Sorting definition, using
 * pivot metadata to turn members into captions, unique names or hierarchy comparers. For value
 * sorts, RequiresValues asks the base processor for cell values and ProcessValues orders keys by
 * them. Otherwise ProcessMembers handles a single hierarchy and ProcessTuples handles several,
 * building one convertor and comparer per hierarchy and combining them in ArrayComparer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.PivotTable.Comparers;
using TalmeVio.Data.PivotTable.DataAccess;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using NReco.PivotData;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
    class SortingProcessor : SetFunctionProcessor<double?>
    {
        internal SortingProcessor(string[] hierarchies, Sorting sort, DataAccessor.PivotMetadata md)
            : base(hierarchies)
        {
            this._sort = sort;
            this._md = md;
        }

        /// <summary>
        /// Value sorts must arrive here as values, because the switches in ProcessMembers and
        /// ProcessTuples have no Value case and throw for any type they do not list.
        /// </summary>
        internal override bool RequiresValues
        {
            get
            {
                return this._sort.Type == SortingType.Value;
            }
        }

        /// <summary>
        /// Orders each cell by its numeric value in the requested direction and keeps only the
        /// keys, so the members or tuples come back in value order.
        /// </summary>
        protected override IEnumerable<T> ProcessValues<T>(CellValue<T, double?>[] values)
        {
            return values.AddOrderBy(v => v.Value, this._sort.Direction.Value).Select(v => v.Key);
        }

        protected override IEnumerable<object> ProcessMembers(IEnumerable<object> members)
        {
            // Members are looked up in the first hierarchy's metadata only.
            var meta = this._md.HierarchyMetadata[this._hierarchies[0]];
            switch (this._sort.Type)
            {
                case SortingType.None:
                    return members;
                case SortingType.Caption:
                    // Captions compare in the current culture ignoring case, so "apple" and
                    // "Apple" tie.
                    return members.Order(m => meta.ToCap(m), DefaultComparer, this._sort.Direction.Value);
                case SortingType.MemberKey:
                    // Raw member keys are compared, not captions.
                    return members.Order(o => o, NaturalSortKeyComparer.Instance, this._sort.Direction.Value);
                case SortingType.Hierarchize:
                    {
                        // Falls back to natural key order when the hierarchy supplies no comparer.
                        IComparer<object> comp = meta.Comparer ?? NaturalSortKeyComparer.Instance;
                        // Direction does not reverse the order here: it only decides whether the
                        // total (Key.Empty) comes first (ascending) or last (descending), and
                        // OrderBy always sorts ascending by the member comparer.
                        var hierarchicalComparer = new Comparers.HierarchyComparer(comp, this._sort.Direction.Value == SortingDirection.Ascending);
                        return members.OrderBy(o => o, hierarchicalComparer);
                    }
                case SortingType.Reverse:
                    return members.Reverse();

                case SortingType.Property:
                    {
                        Func<object, string> convertor;
                        // Only MEMBER_UNIQUE_NAME and MEMBER_CAPTION are accepted; any other name
                        // throws ArgumentException.
                        switch (this._sort.Property.Value)
                        {

                            case "MEMBER_UNIQUE_NAME":
                                convertor = (meta.ToUn);
                                break;
                            case "MEMBER_CAPTION":
                                convertor = (meta.ToCap);
                                break;
                            default:
                                throw new ArgumentException("Invalid _sort.Property");
                        }
                        return members.Order(m => convertor(m), DefaultComparer, this._sort.Direction.Value);
                    }

                default:
                    throw new ArgumentException("Invalid _sort.Type");
            }
        }

        protected override IEnumerable<object[]> ProcessTuples(IEnumerable<object[]> tuples)
        {
            // One metadata entry per hierarchy, in the order of the tuple positions, so convertor
            // i applies to tuple element i.
            var mm = this._hierarchies.Select(h => this._md.HierarchyMetadata[h]).ToArray();
            switch (this._sort.Type)
            {
                case SortingType.None:
                    return tuples;
                case SortingType.Caption:
                    {
                        Func<object, string>[] convertors = mm.Select(m => m.ToCap).ToArray();
                        IComparer<string>[] comparers = Enumerable.Repeat(DefaultComparer, convertors.Length).ToArray();
                        // Tuples order by the caption at position 0, then position 1 on a tie, and
                        // so on; for example (North, A) sorts before (north, B) because the first
                        // captions tie ignoring case and A precedes B.
                        var c = new ArrayComparer<string>(convertors, comparers);
                        return tuples.Order(t => t, c, this._sort.Direction.Value);
                    }
                case SortingType.MemberKey:
                    {
                        // The identity convertor passes raw member keys to NaturalSortKeyComparer
                        // unchanged.
                        Func<object, object>[] convertors = Enumerable.Repeat(new Func<object, object>(Select), mm.Length).ToArray();
                        NaturalSortKeyComparer[] comparers = Enumerable.Repeat(NaturalSortKeyComparer.Instance, convertors.Length).ToArray();
                        var c = new ArrayComparer<object>(convertors, comparers);
                        return tuples.Order(t => t, c, this._sort.Direction.Value);
                    }
                case SortingType.Hierarchize:
                    {
                        Func<object, object>[] convertors = Enumerable.Repeat(new Func<object, object>(Select), mm.Length).ToArray();
                        var comparers = mm.Select(m =>
                        {
                            IComparer<object> comp = m.Comparer ?? NaturalSortKeyComparer.Instance;

                            return new Comparers.HierarchyComparer(comp, this._sort.Direction.Value == SortingDirection.Ascending);
                        }).ToArray();
                        var c = new ArrayComparer<object>(convertors, comparers);
                        // As with single members, direction only moves totals to the front or back
                        // at each position; the tuples are always sorted ascending.
                        return tuples.OrderBy(t => t, c);
                    }
                case SortingType.Reverse:
                    return tuples.Reverse();

                case SortingType.Property:
                    {
                        Func<object, string>[] convertors;
                        switch (this._sort.Property.Value)
                        {
                            case "MEMBER_UNIQUE_NAME":
                                convertors = (mm.Select(m => m.ToUn)).ToArray();
                                break;
                            case "MEMBER_CAPTION":
                                convertors = (mm.Select(m => m.ToCap)).ToArray();
                                break;
                            default:
                                throw new ArgumentException("Invalid _sort.Property");
                        }
                        IComparer<string>[] comparers = Enumerable.Repeat(DefaultComparer, convertors.Length).ToArray();
                        var c = new ArrayComparer<string>(convertors, comparers);
                        return tuples.Order(t => t, c, this._sort.Direction.Value);
                    }

                default:
                    throw new ArgumentException("Invalid _sort.Type");
            }
        }

        /// <summary>
        /// Identity conversion that fills the convertor arrays for sorts that compare members
        /// directly.
        /// </summary>
        private T Select<T>(T o)
        {
            return o;
        }

        public class ArrayComparer<T> : IComparer<object[]>
        {
            readonly Func<object, T>[] Convertors;
            readonly IComparer<T>[] Comparers;

            public ArrayComparer(Func<object, T>[] convertors, IComparer<T>[] comparers)
            {
                this.Convertors = convertors;
                this.Comparers = comparers;
            }

            /// <summary>
            /// Returns the first non-zero positional result; if the shorter array runs out with
            /// every position equal, the arrays compare as equal whatever their lengths. Each
            /// compared position needs its own convertor and comparer.
            /// </summary>
            public int Compare(object[] x, object[] y)
            {
                int xl = x.Length;
                int yl = y.Length;

                for (int i = 0; i < xl && i < yl; i++)
                {
                    var convertor = this.Convertors[i];
                    var comparer = this.Comparers[i];
                    var xv = convertor(x[i]);
                    var yv = convertor(y[i]);
                    int r = comparer.Compare(xv, yv);
                    if (r != 0)
                    {
                        return r;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Shared by caption and property sorts.
        /// </summary>
        static readonly StringComparer DefaultComparer = StringComparer.CurrentCultureIgnoreCase;

        Sorting _sort;

        DataAccessor.PivotMetadata _md;
    }
}
