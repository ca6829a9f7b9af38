/*
 * Runs each part of a joined query and folds the resulting rowsets left to right into one lazy
 * sequence of composite rows. The first rowset seeds the sequence, and each later rowset is joined
 * onto the rows built so far, with its cells appended after theirs. A column list grows alongside,
 * so a column's index always matches its cell position in the combined row. Key selectors and
 * comparers are picked from the key columns' count and data types. Calculated cells are then
 * appended, and the rows are flattened into one Rowset that is replayed into the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.JoinedQueries
{
    /// <summary>
    /// Executes the JoinedQuery into a object[][] w/ @JOIN and then return as a RowsetReaderHandler
    /// </summary>
	internal class DataRowQueryExecutor : QueryExecutorBase
    {
        /// <summary>
        /// Resolved once in the constructor from the service provider and used only to time
        /// Execute.
        /// </summary>
        TalmeVio.TalmeVioLogger _logger;
        internal DataRowQueryExecutor(JoinedQueryAccessor accessor) : base(accessor)
        {
            _logger = TalmeVio.ServiceProvider.Current.GetInstance<TalmeVio.TalmeVioLogger>();
        }

        public override void Execute(JoinedQuery Query, RowsetReaderHandler Handler)
        {
            // The timer spans materialization at the end too, because the joins are lazy and only
            // run when the data is copied into the result rowset.
            using (_logger.InformationTimer("DataRowQueryExecutor Execute"))
            {
                var columns = new List<JoinedQueryRowsetColumn>();
                // Holds a deferred query chain; each join below wraps the previous one, and
                // nothing is enumerated until the result rowset is filled.
                IEnumerable<DataRow<object>> fromEnum = null;
                var results = GetQueryResults(Query);
                var first = true;
                foreach (var queryWithRowset in results)
                {
                    var q = queryWithRowset.Item1;
                    var rowset = queryWithRowset.Item2;
                    // The first rowset has nothing to join onto and becomes the left side as it
                    // is.
                    if (first)
                    {
                        fromEnum = rowset.Data.Select(r => new DataRow<object>(r));
                        first = false;
                    }
                    else
                    {
                        // This runs before the current rowset's columns are added, so columnFrom
                        // indexes the accumulated left columns and columnTo indexes this rowset's
                        // own columns.
                        GatherJoinConfig(Query, columns, q, rowset, out var columnFrom, out var columnTo, out var joinInfo, out var comparer);
                        if (columnFrom.Length == 1)
                        {
                            var fromColIdx = columnFrom[0];
                            var toColIdx = columnTo[0];
                            // When both key columns are text, keys are compared with the join's
                            // case-sensitivity comparer.
                            if (columns[fromColIdx].DataType == DataTypes.String && rowset.Columns[toColIdx].DataType == DataTypes.String)
                            {
                                var stringComparer = comparer;
                                fromEnum = GetJoinFunc<string>(q.Join.JoinType).Invoke(fromEnum, rowset.Data, row => GetString(row, fromColIdx), row => GetString(row, toColIdx), stringComparer, joinInfo);
                            }
                            else if (columns[fromColIdx].DataType == rowset.Columns[toColIdx].DataType)
                            {
                                // Same non-text type on both sides, so boxed values are compared
                                // with their own Equals.
                                var defaultComparer = EqualityComparer<object>.Default;
                                fromEnum = GetJoinFunc<object>(q.Join.JoinType).Invoke(fromEnum, rowset.Data, row => GetObject(row, fromColIdx), row => GetObject(row, toColIdx), defaultComparer, joinInfo);

                            }
                            else
                            {
                                // Types differ, so both keys are converted to text and compared
                                // with the join's comparer, letting values of different types
                                // match when their text forms are equal.
                                var stringComparer = comparer;
                                fromEnum = GetJoinFunc<string>(q.Join.JoinType).Invoke(fromEnum, rowset.Data, row => GetObjectToString(row, fromColIdx), row => GetObjectToString(row, toColIdx), stringComparer, joinInfo);
                            }
                        }
                        else
                        {
                            // Zero or several key columns are compared as one composite JoinFields
                            // key.
                            IEqualityComparer<JoinFields> customComparer;
                            if (!CanUseDefaultComparer(q.Join.CaseSensitivity, columns, rowset.Columns, columnFrom, columnTo))
                            {
                                // The custom comparer gets both column lists and the join comparer
                                // so it can compare each key field by its column type.
                                customComparer = new JoinFieldsComparer(columns, rowset.Columns, columnFrom, columnTo, comparer);
                            }
                            else
                            {
                                customComparer = EqualityComparer<JoinFields>.Default;
                            }
                            // With no key columns, any join type except Cross yields no rows at
                            // all, so every later join also stays empty; a cross join needs no
                            // keys.
                            var getJoinFunc = (columnFrom.Length == 0 && q.Join.JoinType != JoinTypes.Cross) ? GetNoJoinFunc<JoinFields>() : GetJoinFunc<JoinFields>(q.Join.JoinType);
                            fromEnum = getJoinFunc(fromEnum, rowset.Data,
                                                    row => CreateJoinField(row, columnFrom),
                                                    row => CreateJoinField(row, columnTo),
                                                    customComparer, joinInfo);

                        }
                    }
                    // The new columns get indexes after all earlier ones, matching the order in
                    // which their cells were appended to each row.
                    foreach (var col in rowset.Columns)
                    {
                        // A field name counts as free only when no earlier column uses it, so
                        // repeated names from different rowsets get distinct ordinals.
                        var ordinal = col.FieldName.GetNextUniqueOrdinal(default(int?), fn => !columns.Any(c => c.FieldName == fn));
                        var i = columns.Count;
                        var jcol = new JoinedQueryRowsetColumn(q.Guid, col, i, ordinal, col.Caption, col.DataType);
                        columns.Add(jcol);
                    }

                }

                // We have all of the columns from all of the DataRows, now iterate the calculated columns and create RowsetColumns only.
                var calcCols = GetCalculatedColumns(Query, columns);
                // When there are no calculated columns the rows are left as they are, with no
                // extra empty segment.
                if (calcCols.Count > 0)
                {
                    fromEnum = ResolveCalculations(Query, columns, calcCols, fromEnum);
                }

                var resultRowset = new Rowset();

                // Column order here must match cell order: joined columns first, then calculated
                // ones.
                resultRowset.Columns.AddRange(columns.Union(calcCols));
                // Enumerating here runs every join; ToArray flattens each row's segments into one
                // array.
                resultRowset.Data.AddRange(fromEnum.Select(r => r.ToArray()));

                // The replayer feeds the finished rowset to the handler.
                new RowsetCacheReplayer(Handler, resultRowset).ExecuteReader();
            }
        }

        /// <summary>
        /// Picks the join method for the join type; each case converts the generic method group to
        /// a delegate for TKey, and an unknown type throws NotImplementedException.
        /// </summary>
        Func<IEnumerable<DataRow<object>>, IEnumerable<object[]>, Func<DataRow<object>, TKey>, Func<object[], TKey>, IEqualityComparer<TKey>, JoinInformation, IEnumerable<DataRow<object>>> GetJoinFunc<TKey>(JoinTypes joinType)
        {
            switch (joinType)
            {
                case JoinTypes.Inner:
                    return InnerJoin;
                case JoinTypes.LeftOuter:
                    return LeftOuterJoin;
                case JoinTypes.RightOuter:
                    return RightOuterJoin;
                case JoinTypes.FullOuter:
                    return FullOuterJoin;
                case JoinTypes.Cross:
                    return CrossJoin;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// A row kept as a list of cell arrays, one per joined rowset, so a join appends the new
        /// rowset's array instead of copying earlier cells into a wider array.
        /// </summary>
        private class DataRow<T>
            : IReadOnlyList<T>
        {
            public DataRow()
            {
                Data = new List<T[]>();
            }

            public DataRow(T[] cells) : this()
            {
                Data.Add(cells);

            }

            private DataRow(List<T[]> data)
            {
                Data = data;
            }

            public List<T[]> Data { get; private set; }
            /// <summary>
            /// Recomputed on every call by summing segment lengths.
            /// </summary>
            public int Count
            {
                get
                {
                    var total = 0;
                    for (var i = 0; i < Data.Count; i++)
                    {
                        total += Data[i].Length;
                    }
                    return total;
                }
            }
            public int Length => Count;
            public T[] ToArray()
            {
                // For segments [a, b] and [c] this gives [a, b, c].
                var cells = new T[Count];
                var index = 0;
                for (var j = 0; j < Data.Count; j++)
                {
                    Data[j].CopyTo(cells, index);
                    index += Data[j].Length;
                }
                return cells;
            }

            public IEnumerator<T> GetEnumerator()
            {
                var items = Data
                        .SelectMany(a => a, (a, c) => c);
                foreach (var a in items)
                    yield return a;

            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
				return GetEnumerator();
            }

            /// <summary>
            /// Walks the segments to find the one holding the index; for segment lengths 2 and 3,
            /// index 3 skips the first (3 - 0 is not under 2), then reads Data[1][1].
            /// </summary>
            public T this[int index]
            {
                get
                {
                    var currentIndex = 0;
                    for (var i = 0; i < Data.Count; i++)
                    {
                        if (index - currentIndex < Data[i].Length)
                            return Data[i][index - currentIndex];
                        currentIndex += Data[i].Length;

                    }

                    // Reached when the index is at or past the total cell count.
                    throw new IndexOutOfRangeException();
                }
            }

            /// <summary>
            /// Copies only the segment list, so the original row is not changed; one left row
            /// matched by several right rows yields several independent rows that share their
            /// earlier arrays.
            /// </summary>
            public DataRow<T> ConcatNew(T[] cells)
            {
                return new DataRow<T>(new List<T[]>(Data) { cells });
            }

        }

        static T GetObject<T>(DataRow<T> row, int index)
        {
            return row[index];
        }
        /// <summary>
        /// Non-text cells become null through the as cast.
        /// </summary>
        static string GetString<T>(DataRow<T> row, int index)
        {
            return GetObject(row, index) as string;
        }
        static string GetObjectToString<T>(DataRow<T> row, int index)
        {
            return ObjectToString(GetObject(row, index));
        }

        static DataRow<T> Concat<T>(DataRow<T> row, T[] cells) => row.ConcatNew(cells);
        /// <summary>
        /// Right outer joins swap the join sides; this keeps the left row's segments first and the
        /// right cells last in the result.
        /// </summary>
        static DataRow<T> ConcatReverse<T>(T[] cells, DataRow<T> row) => Concat(row, cells);

        IEnumerable<DataRow<object>> InnerJoin<T>(IEnumerable<DataRow<object>> fromEnum, IEnumerable<object[]> toEnum,
            Func<DataRow<object>, T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo)
        {
            // Enumerable.Join builds a lookup over the right rows and emits in left-row order;
            // null keys, such as those GetString returns for non-text cells, never match.
            return fromEnum.Join(toEnum, fromObj => fromKey(fromObj), toObj => toKey(toObj), (fromObj, toObj) => Concat(fromObj, toObj), comparer);
        }

        IEnumerable<DataRow<object>> LeftOuterJoin<T>(IEnumerable<DataRow<object>> fromEnum, IEnumerable<object[]> toEnum,
            Func<DataRow<object>, T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo)
        {
            return OuterJoin(fromEnum, toEnum, fromKey, toKey, comparer, jInfo, Concat, CreateMissingArray);
        }

        IEnumerable<DataRow<object>> RightOuterJoin<T>(IEnumerable<DataRow<object>> fromEnum, IEnumerable<object[]> toEnum,
            Func<DataRow<object>, T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo)
        {
            // The sides are swapped so every right row is kept, and unmatched right rows get a
            // left row of nulls sized from the reversed join information.
            return OuterJoin(toEnum, fromEnum, toKey, fromKey, comparer, jInfo.Reverse(), ConcatReverse, CreateMissingRow);
        }

        IEnumerable<DataRow<object>> OuterJoin<TKey, TRowFrom, TRowTo>(IEnumerable<TRowFrom> fromEnum, IEnumerable<TRowTo> toEnum,
            Func<TRowFrom, TKey> fromKey, Func<TRowTo, TKey> toKey, IEqualityComparer<TKey> comparer, JoinInformation jInfo,
            Func<TRowFrom, TRowTo, DataRow<object>> selector, Func<int, TRowTo> createMissing
            )
        {
            // One placeholder is made per join and shared by every unmatched row.
            var missing = createMissing(jInfo.ToFieldCount);
            // Each left row is paired with its matching right rows, or with the placeholder when
            // none match; for left keys 1 and 2 and right keys 1 and 1, key 1 yields two rows and
            // key 2 yields one padded row.
            return fromEnum.GroupJoin(toEnum, fromKey, toKey,
                    (fromObj, toObj) =>
                        toObj.Select(t => selector(fromObj, t))
                            .DefaultIfEmpty(selector(fromObj, missing)),
                        comparer)
                        .SelectMany(x => x);
        }

        IEnumerable<DataRow<object>> FullOuterJoin<T>(IEnumerable<DataRow<object>> fromEnum, IEnumerable<object[]> toEnum,
            Func<DataRow<object>, T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo)
        {
            // Null-filled placeholders sized to each side's field count stand in for the side that
            // has no match.
            var missingFrom = new DataRow<object>(new object[jInfo.FromFieldCount]);
            var missingTo = new object[jInfo.ToFieldCount];
            return fromEnum.FullOuterJoin(
                           toEnum,
                           fromKey, toKey,
                           (fromObj, toObj, k) => Concat(fromObj, toObj),
                           missingFrom, missingTo,
                           comparer);
        }

        IEnumerable<DataRow<object>> CrossJoin<T>(IEnumerable<DataRow<object>> fromEnum, IEnumerable<object[]> toEnum,
            Func<DataRow<object>, T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo)
        {
            return CrossJoin(fromEnum, toEnum);
        }

        IEnumerable<DataRow<object>> CrossJoin(IEnumerable<DataRow<object>> fromEnum, IEnumerable<object[]> toEnum)
        {
            // Pairs every left row with every right row; the right sequence is enumerated again
            // for each left row.
            return fromEnum.SelectMany(fromObj => toEnum, (fromObj, toObj) => Concat(fromObj, toObj));
        }

        Func<IEnumerable<DataRow<object>>, IEnumerable<object[]>, Func<DataRow<object>, TKey>, Func<object[], TKey>, IEqualityComparer<TKey>, JoinInformation, IEnumerable<DataRow<object>>> GetNoJoinFunc<TKey>()
        {
            return NoJoin;
        }

        /// <summary>
        /// Ignores every argument and returns an empty sequence.
        /// </summary>
        IEnumerable<DataRow<object>> NoJoin<T>(IEnumerable<DataRow<object>> fromEnum, IEnumerable<object[]> toEnum,
            Func<DataRow<object>, T> fromKey, Func<object[], T> toKey, IEqualityComparer<T> comparer, JoinInformation jInfo)
        {
            return NoJoin<DataRow<object>>();
        }

        IEnumerable<T> NoJoin<T>()
        {
            return Enumerable.Empty<T>();
        }

        /// <summary>
        /// Builds a single-segment row of nulls, used as the missing left side in right outer
        /// joins.
        /// </summary>
        static DataRow<object> CreateMissingRow(int count) => new DataRow<object>(new object[count]);

        private IEnumerable<DataRow<object>> ResolveCalculations(JoinedQuery query, List<JoinedQueryRowsetColumn> originalColumns, List<RowsetColumn> calcCols, IEnumerable<DataRow<object>> data)
        {
            // The coalesce column index sets are found once, before the rows are processed.
            var coalesceColumns = FindCoalesceColumns(query, originalColumns);
            return ResolveCalculationsImpl(query, calcCols, data, coalesceColumns);

        }
        /// <summary>
        /// An iterator, so the calculations run only when the result rowset is filled.
        /// </summary>
        private IEnumerable<DataRow<object>> ResolveCalculationsImpl(JoinedQuery query, List<RowsetColumn> calcCols, IEnumerable<DataRow<object>> data, int[][] coalesceColumns)
        {
            foreach (var row in data)
            {
                var calcData = new object[calcCols.Count];
                // A null entry leaves that calculated cell null; each other entry coalesces the
                // listed columns and converts the result to the calculated column's data type.
                for (var j = 0; j < coalesceColumns.Length; j++)
                {
                    if (coalesceColumns[j] != null)
                    {
                        calcData[j] = ResolveCalcType(ResolveCoalesce(row, coalesceColumns[j]), calcCols[j].DataType);
                    }
                }
                // The calculated cells become the row's last segment, matching the calculated
                // columns that follow the joined ones.
                yield return Concat(row, calcData);
            }
        }
    }
}
