/*
 * Sorts cached rowset rows for a paging replayer. ProcessData hands the cached rowset and Sorting
 * to SortRows, which builds one LINQ ordering. The first sort column found in the rowset starts
 * the ordering, and each later one is added as a tie-breaker, with a comparer chosen by data type
 * and direction. Sort columns missing from the rowset are skipped, and when none apply the rows
 * come back in their original order. The ordering is deferred, so the sort runs when the caller
 * enumerates the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using static TalmeVio.Model.Table;

namespace TalmeVio.View.Tabular
{
    // when paging is turned on for a tabular model table it is needed to cache all the rows then sort them myself then 
    // replay a subset - usual paging
    public class SortedPagingCacheReplayer : PagingCacheReplayer
    {
        /// <summary>
        /// Must be assigned before ProcessData runs, because SortRows reads its Empty flag without
        /// a null check.
        /// </summary>
        public SortColumnCollection Sorting { get; set; }

        public SortedPagingCacheReplayer(RowsetReaderHandler handler, Rowset rowset) : base(handler, rowset)
        {
        }

        protected override IEnumerable<object[]> ProcessData(Rowset rowset)
        {
            return SortRows(rowset, Sorting);
        }

        public static IEnumerable<object[]> SortRows(Rowset rowset, SortColumnCollection sorting)
        {
            // With nothing to sort, the cached rows are returned unchanged.
            if (sorting.Empty)
            {
                return rowset.Data;
            }

            // Stays null until a sort column matches a rowset column, which decides between
            // OrderBy and ThenBy below.
            IOrderedEnumerable<object[]> sortRows = null;

            foreach (SortColumn sortCol in sorting.Columns)
            {
                // Field names are compared exactly, and an unknown name is skipped, so the next
                // known column becomes the primary key: sorting by a missing Region, then Sales
                // ascending, then Date descending orders by Sales and then Date.
                int idx = rowset.Columns.FindIndex(c => c.FieldName == sortCol.FieldName);
                if (idx > -1)
                {
                    RowsetColumn column = rowset.Columns[idx];
                    if (sortRows == null)
                    {
                        // first sort line then
                        if(sortCol.Direction == SortingDirection.Ascending)
                        {
                            switch (column.DataType)
                            {
                                case TalmeVio.Data.DataTypes.Numeric:
                                    // Each lambda captures the idx declared inside this loop body,
                                    // so every key selector keeps its own column even though the
                                    // ordering runs after the loop. Cells must be boxed doubles or
                                    // null, or the cast throws during enumeration.
                                    sortRows = rowset.Data.OrderBy(row => (double?)row[idx], ExcelComparer.NumericAscendingComparer);
                                    break;
                                case TalmeVio.Data.DataTypes.DateTime:
                                    sortRows = rowset.Data.OrderBy(row => (DateTime?)row[idx], ExcelComparer.DateTimeAscendingComparer);
                                    break;
                                case TalmeVio.Data.DataTypes.Boolean:
                                    sortRows = rowset.Data.OrderBy(row => (bool?)row[idx], ExcelComparer.BoolAscendingComparer);
                                    break;
                                default:
                                    // Any other data type sorts as text; cells must be strings or
                                    // null.
                                    sortRows = rowset.Data.OrderBy(row => (string)row[idx], ExcelComparer.StringAscendingComparer);
                                    break;

                            }
                        }
                        else
                        {
                            switch (column.DataType)
                            {
                                case TalmeVio.Data.DataTypes.Numeric:
                                    sortRows = rowset.Data.OrderByDescending(row => (double?)row[idx], ExcelComparer.NumericDescendingComparer);
                                    break;
                                case TalmeVio.Data.DataTypes.DateTime:
                                    sortRows = rowset.Data.OrderByDescending(row => (DateTime?)row[idx], ExcelComparer.DateTimeDescendingComparer);
                                    break;
                                case TalmeVio.Data.DataTypes.Boolean:
                                    sortRows = rowset.Data.OrderByDescending(row => (bool?)row[idx], ExcelComparer.BoolDescendingComparer);
                                    break;
                                default:
                                    sortRows = rowset.Data.OrderByDescending(row => (string)row[idx], ExcelComparer.StringDescendingComparer);
                                    break;

                            }
                        }
                    }
                    else
                    {
                        // secondary items in sort order
                        if (sortCol.Direction == SortingDirection.Ascending)
                        {
                            // Later columns only break ties left by earlier ones, and rows equal
                            // on every key keep their input order because LINQ ordering is stable.
                            switch (column.DataType)
                            {
                                case TalmeVio.Data.DataTypes.Numeric:
                                    sortRows = sortRows.ThenBy(row => (double?)row[idx], ExcelComparer.NumericAscendingComparer);
                                    break;
                                case TalmeVio.Data.DataTypes.DateTime:
                                    sortRows = sortRows.ThenBy(row => (DateTime?)row[idx], ExcelComparer.DateTimeAscendingComparer);
                                    break;
                                case TalmeVio.Data.DataTypes.Boolean:
                                    sortRows = sortRows.ThenBy(row => (bool?)row[idx], ExcelComparer.BoolAscendingComparer);
                                    break;
                                default:
                                    sortRows = sortRows.ThenBy(row => (string)row[idx], ExcelComparer.StringAscendingComparer);
                                    break;

                            }
                        }
                        else
                        {
                            switch (column.DataType)
                            {
                                case TalmeVio.Data.DataTypes.Numeric:
                                    sortRows = sortRows.ThenByDescending(row => (double?)row[idx], ExcelComparer.NumericDescendingComparer);
                                    break;
                                case TalmeVio.Data.DataTypes.DateTime:
                                    sortRows = sortRows.ThenByDescending(row => (DateTime?)row[idx], ExcelComparer.DateTimeDescendingComparer);
                                    break;
                                case TalmeVio.Data.DataTypes.Boolean:
                                    sortRows = sortRows.ThenByDescending(row => (bool?)row[idx], ExcelComparer.BoolDescendingComparer);
                                    break;
                                default:
                                    sortRows = sortRows.ThenByDescending(row => (string)row[idx], ExcelComparer.StringDescendingComparer);
                                    break;

                            }
                        }
                    }
                }
            }

            // Covers a non-empty sort list in which no column matched.
            if(sortRows == null)
            {
                return rowset.Data;
            }
            else
            {
                return sortRows;
            }


        }
    }
}
