/*
 * Runs a joined query entirely in memory, joining each sub-query's materialized rowset onto the
 * rows accumulated so far with LINQ. Each joined row is the accumulated row's values followed by
 * the new rowset's values. Execute takes the first rowset as the starting left side. For each
 * later rowset it picks a key extractor and comparer from the join columns and their types, then
 * appends that rowset's columns to a column list whose order matches the row layout. The joins and
 * the calculated-column pass are deferred sequences that run only when the final Rowset is filled,
 * and that Rowset is then replayed to the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.JoinedQueries
{
    /// <summary>
    ///  Executes a joined query using arrays and LINQ operations (on materialized data sets).
    /// </summary>
    /// <remarks>
    ///  This works for all joined query scenarios, but can have poor performance & memory usage
    ///  for very large queries. For optimal performance, a database that supports CTE's and Window
    ///  functions is highly recommended when submitting large volumes of data sets. 
    /// </remarks>
    class ArrayQueryExecutor : QueryExecutorBase
    {
        /// <summary>
        /// Resolved once in the constructor and used only to time each Execute call.
        /// </summary>
        TalmeVioLogger _logger;

        internal ArrayQueryExecutor(JoinedQueryAccessor accessor)
            : base(accessor)
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }

        /// <summary>
        /// Execute the entire query, and present the results to <paramref name="Handler"/>
        /// </summary>
        public override void Execute(JoinedQuery Query, RowsetReaderHandler Handler)
        {
            // The timer is disposed when the using block ends, so it covers the joins, the
            // calculations and the replay to the handler.
            using (_logger.InformationTimer("ArrayQueryExecutor Execute"))
            {
                // Metadata for the accumulated rows: a column's index in this list is its position
                // in every row array, and the from-column indexes of later joins refer to it.
                var joinedColumns = new List<JoinedQueryRowsetColumn>();
                // Stays null when the query yields no rowsets, which is why the materialization
                // step checks for null.
                IEnumerable<object[]> joinResult = null;

                var results = GetQueryResults(Query);

                bool firstLoop = true;
                foreach (var res in results)
                {
                    var joinedQuery = res.Item1;
                    var rowset = res.Item2;

                    if (firstLoop)
                    {
                        // The first rowset is not joined to anything and becomes the left side of
                        // the next join; its Data must be a List<object[]> or the cast throws.
                        joinResult = (List<object[]>)rowset.Data;
                        firstLoop = false;
                    }
                    else
                    {
                        // fromColumns index into joinedColumns (the accumulated side), and
                        // toColumns index into the new rowset's columns, as the type checks below
                        // use them.
                        GatherJoinConfig(Query, joinedColumns, joinedQuery, rowset, out var fromColumns, out var toColumns, out var joinInfo, out var stringComparer);

                        // Exactly one key column uses a scalar key; zero or several key columns
                        // take the JoinFields branch below.
                        if (fromColumns.Length == 1)
                        {
                            var fromColIdx = fromColumns[0];
                            var toColIdx = toColumns[0];

                            // both are string type columns
                            if (joinedColumns[fromColIdx].DataType == DataTypes.String && rowset.Columns[toColIdx].DataType == DataTypes.String)
                            {
                                var cmp = stringComparer;

                                joinResult = this.GetJoinFunc<string>(joinedQuery.Join.JoinType)
                                    (
                                        joinResult,
                                        (List<object[]>)rowset.Data,
                                        row => QueryExecutorBase.GetString(row, fromColIdx),
                                        row => QueryExecutorBase.GetString(row, toColIdx),
                                        cmp,
                                        joinInfo
                                    );
                            }

                            // both are of the same type and not String.
                            else if (joinedColumns[fromColIdx].DataType == rowset.Columns[toColIdx].DataType)
                            {
                                // Default equality compares boxed values with Equals, so a boxed
                                // int 5 matches another boxed int 5 but not a boxed long 5; that
                                // is why this path needs both column types to be equal.
                                var cmp = EqualityComparer<object>.Default;

                                joinResult = this.GetJoinFunc<object>(joinedQuery.Join.JoinType)
                                    (
                                        joinResult,
                                        (List<object[]>)rowset.Data,
                                        row => QueryExecutorBase.GetObject(row, fromColIdx),
                                        row => QueryExecutorBase.GetObject(row, toColIdx),
                                        cmp,
                                        joinInfo
                                    );
                            }

                            // different types -> can cast both to string.
                            else
                            {
                                // Mixed key types are compared through their string forms with the
                                // same string comparer used for string keys.
                                var cmp = stringComparer;

                                joinResult = this.GetJoinFunc<string>(joinedQuery.Join.JoinType)
                                    (
                                        joinResult,
                                        (List<object[]>)rowset.Data,
                                        row => QueryExecutorBase.GetObjectToString(row, fromColIdx),
                                        row => QueryExecutorBase.GetObjectToString(row, toColIdx),
                                        cmp,
                                        joinInfo
                                    );
                            }
                        }
                        else
                        {
                            // A composite key built from every listed column, so rows match only
                            // when all key fields compare equal.
                            IEqualityComparer<JoinFields> comparer = null;

                            // CanUseDefaultComparer sees the join's case sensitivity and both
                            // column lists; when it refuses, JoinFieldsComparer gets that metadata
                            // plus stringComparer.
                            if (!CanUseDefaultComparer(joinedQuery.Join.CaseSensitivity, joinedColumns, rowset.Columns, fromColumns, toColumns))
                            {
                                // this is the simples case for caring out the string comparer.
                                comparer = new JoinFieldsComparer(joinedColumns, rowset.Columns, fromColumns, toColumns, stringComparer);
                            }
                            else
                            {
                                comparer = EqualityComparer<JoinFields>.Default;
                            }

                            // With no key columns, any join type other than Cross yields no rows
                            // at all, which also empties the left side for every later join.
                            var noJoin = fromColumns.Length == 0 && joinedQuery.Join.JoinType != JoinTypes.Cross;

                            // The chosen join is applied to the previous joinResult, so successive
                            // rowsets stack into one deferred LINQ pipeline.
                            joinResult = (noJoin
                                        ? this.GetNoJoinFunc<JoinFields>()
                                        : this.GetJoinFunc<JoinFields>(joinedQuery.Join.JoinType))
                                    (
                                        joinResult,
                                        (List<object[]>)rowset.Data,
                                        row => CreateJoinField(row, fromColumns),
                                        row => CreateJoinField(row, toColumns),
                                        comparer,
                                        joinInfo
                                    );
                        }
                    }

                    // add the 'new' columns that we got from the query we just ran to the existing columns.
                    foreach (var col in rowset.Columns)
                    {
                        // The predicate accepts a name only if no existing column already uses it,
                        // so a field name repeated across rowsets gets a distinct name.
                        var fieldname = col.FieldName.GetNextUniqueOrdinal(null,
                            fn => !joinedColumns.Any(c => c.FieldName == fn));
                        // Taken before Add, so the ordinal equals this column's position in the
                        // concatenated row.
                        var Ordinal = joinedColumns.Count;
                        var column = new JoinedQueryRowsetColumn(joinedQuery.Guid,
                                    col, Ordinal,
                                    fieldname,
                                    col.Caption, col.DataType);
                        joinedColumns.Add(column);
                    }
                };

                // Calculated columns are resolved only after all joins, since they need the full
                // joined column metadata.
                var calcCols = GetCalculatedColumns(Query, joinedColumns);

                if (calcCols.Count > 0)
                {
                    joinResult = this.ResolveCalculations(Query, joinedColumns, calcCols, joinResult);
                }

                var materialized = new Rowset();

                // Calculated columns follow the joined columns, matching the row layout
                // ResolveCalculationsImpl produces.
                materialized.Columns.AddRange(joinedColumns.Union(calcCols));
                if (joinResult != null)
                {
                    ((List<object[]>)materialized.Data).AddRange(joinResult);
                }

                // Presents the fully materialized rows to the handler as if they were read from a
                // live reader.
                var replayer = new RowsetCacheReplayer(Handler, materialized);
                replayer.ExecuteReader();
            }
        }

        /// <summary>
        /// Maps a join type to its method; every join has the same signature so callers can swap
        /// them, and an unknown type throws NotImplementedException.
        /// </summary>
        private Func<IEnumerable<object[]>, IEnumerable<object[]>, Func<object[], TKey>, Func<object[], TKey>, IEqualityComparer<TKey>, JoinInformation, IEnumerable<object[]>>
            GetJoinFunc<TKey>(JoinTypes joinType) => joinType switch
            {
                JoinTypes.Inner => InnerJoin,
                JoinTypes.LeftOuter => LeftOuterJoin,
                JoinTypes.RightOuter => RightOuterJoin,
                JoinTypes.FullOuter => FullOuterJoin,
                JoinTypes.Cross => CrossJoin,
                _ => throw new NotImplementedException(),
            };

        /// <summary>
        /// Always allocates a new array, so the inputs, including the shared padding arrays, are
        /// never aliased into results; for example, [a, b] and [c] give [a, b, c].
        /// </summary>
        static object[] Concat(object[] a1, object[] a2)
        {
            // ideally we would not construct a new one here,
            // but instead use a different data structure.
            var result = new object[a1.Length + a2.Length];
            a1.CopyTo(result, 0);
            a2.CopyTo(result, a1.Length);
            return result;
        }

        /// <summary>
        /// Used when the sides were swapped, so the output still lists the accumulated row's values
        /// before the new rowset's values.
        /// </summary>
        static object[] ConcatReverse(object[] a1, object[] a2)
        {
            return Concat(a2, a1);
        }

        /// <summary>
        /// Rows from either side without a match are dropped; the join information is not needed
        /// here.
        /// </summary>
        IEnumerable<object[]> InnerJoin<T>(IEnumerable<object[]> fromEnum, IEnumerable<object[]> toEnum, Func<object[], T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo)
        {
            return fromEnum.Join(toEnum, fromObj => fromKey(fromObj), toObj => toKey(toObj), (fromObj, toObj) => Concat(fromObj, toObj), comparer);
        }

        /// <summary>
        /// Keeps every accumulated row, padding it when the new rowset has no match.
        /// </summary>
        IEnumerable<object[]> LeftOuterJoin<T>(IEnumerable<object[]> fromEnum, IEnumerable<object[]> toEnum, Func<object[], T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo) =>
            OuterJoin(fromEnum, toEnum, fromKey, toKey, comparer, jInfo, Concat);

        /// <summary>
        /// Implemented as a left outer join with the sides, keys and join information swapped, with
        /// ConcatReverse restoring the column order.
        /// </summary>
        IEnumerable<object[]> RightOuterJoin<T>(IEnumerable<object[]> fromEnum, IEnumerable<object[]> toEnum, Func<object[], T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo) =>
            OuterJoin(toEnum, fromEnum, toKey, fromKey, comparer, jInfo.Reverse(), ConcatReverse);

        /// <summary>
        /// GroupJoin collects the matching right rows for each left row; DefaultIfEmpty substitutes
        /// the padded row when the group is empty, and SelectMany flattens the groups.
        /// </summary>
        IEnumerable<object[]> OuterJoin<T>(IEnumerable<object[]> fromEnum, IEnumerable<object[]> toEnum, Func<object[], T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo, Func<object[], object[], object[]> selector)
        {
            // Sized by ToFieldCount so the padded row has the same width as a matched row.
            var missing = CreateMissingArray(jInfo.ToFieldCount);

            return fromEnum.GroupJoin(toEnum, fromKey, toKey, (fromObj, toObj) =>
                toObj.Select(t => selector(fromObj, t)).DefaultIfEmpty(selector(fromObj, missing)), comparer).SelectMany(x => x);
        }

        /// <summary>
        /// The padding arrays are new object arrays, so every slot is null; the key passed to the
        /// selector is ignored.
        /// </summary>
        IEnumerable<object[]> FullOuterJoin<T>(IEnumerable<object[]> fromEnum, IEnumerable<object[]> toEnum, Func<object[], T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo)
        {
            var missingLeft = new object[jInfo.FromFieldCount];
            var missingRight = new object[jInfo.ToFieldCount];
            return fromEnum.FullOuterJoin(toEnum, fromKey, toKey, (fromObj, toObj, k) => Concat(fromObj, toObj), missingLeft, missingRight, comparer);
        }

        /// <summary>
        /// Keys and comparer are ignored, since every pair of rows is produced.
        /// </summary>
        IEnumerable<object[]> CrossJoin<T>(IEnumerable<object[]> fromEnum, IEnumerable<object[]> toEnum, Func<object[], T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo) =>
            CrossJoin(fromEnum, toEnum);

        /// <summary>
        /// Pairs every left row with every right row, so 2 left rows and 3 right rows give 6 rows;
        /// the right side is enumerated once per left row.
        /// </summary>
        IEnumerable<object[]> CrossJoin(IEnumerable<object[]> fromEnum, IEnumerable<object[]> toEnum) =>
            fromEnum.SelectMany(
                fromObj => toEnum,
                (fromObj, toObj) => Concat(fromObj, toObj)
            );

        /// <summary>
        /// Matches GetJoinFunc's signature so Execute can choose between them in one expression.
        /// </summary>
        Func<IEnumerable<object[]>, IEnumerable<object[]>, Func<object[], TKey>, Func<object[], TKey>, IEqualityComparer<TKey>, JoinInformation, IEnumerable<object[]>>
            GetNoJoinFunc<TKey>() => NoJoin;

        IEnumerable<object[]> NoJoin<T>(IEnumerable<object[]> fromEnum, IEnumerable<object[]> toEnum, Func<object[], T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo) =>
            NoJoin();

        /// <summary>
        /// Produces zero rows regardless of either input.
        /// </summary>
        IEnumerable<object[]> NoJoin() => Enumerable.Empty<object[]>();

        /// <summary>
        /// Coalesce column sets are worked out from the joined column metadata before any row is
        /// read, because the result depends on that metadata.
        /// </summary>
        IEnumerable<object[]> ResolveCalculations(JoinedQuery query, List<JoinedQueryRowsetColumn> originalColumns, List<RowsetColumn> calcCols, IEnumerable<object[]> data)
        {
            // we have to 'burrow' this findCoalese stuff in here because it relies on
            // having the column metadata to work. for other sql objects, we know their results related to
            // the root table, but for calc columns, the result type is dependent on the underlying data...
            int[][] coalesceColumns = FindCoalesceColumns(query, originalColumns);

            return ResolveCalculationsImpl(query, calcCols, data, coalesceColumns);
        }

        /// <summary>
        /// Deferred with yield, so rows are extended only when the final Rowset enumerates them.
        /// </summary>
        IEnumerable<object[]> ResolveCalculationsImpl(JoinedQuery query, List<RowsetColumn> calcCols, IEnumerable<object[]> data, int[][] coalesceColumns)
        {
            // Each output row copies the joined values and adds one slot per calculated column;
            // for example, a 5-value row with 2 calculated columns becomes 7 values, with results
            // at indexes 5 and 6.
            foreach (var row in data)
            {
                /// pass 1 - figure out coalesces
                var calcRow = new object[row.Length + calcCols.Count];
                // copy the original data over.
                Array.Copy(row, calcRow, row.Length);
                // coalesceColumns is indexed in step with calcCols, so entry i fills the slot at
                // row.Length + i.
                for (int i = 0; i < coalesceColumns.Length; i++)
                {
                    var coalesce = coalesceColumns[i];
                    // Calculated columns with no coalesce entry keep null in their slot.
                    if (coalesce != null)
                    {
                        // The value resolved from the listed column indexes is passed to
                        // ResolveCalcType along with the calculated column's declared data type.
                        calcRow[row.Length + i] = ResolveCalcType(QueryExecutorBase.ResolveCoalesce(row, coalesce), calcCols[i].DataType);
                    }
                }

                yield return calcRow;
            }
        }
    }
}
