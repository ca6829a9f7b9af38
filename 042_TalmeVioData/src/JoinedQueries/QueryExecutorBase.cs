/*
 * Base for executors that run a joined query's sub-queries, match rows across them on join
 * columns, and fill coalesced calculated fields. `GetQueryResults` runs the sub-queries serially
 * or as parallel tasks and pairs each sub-query with its rowset in list order. `GatherJoinConfig`
 * resolves join column positions, throws a localized message when one is missing, and picks the
 * string comparison. `JoinFields` holds a row's key values and `JoinFieldsComparer` matches them,
 * treating text columns and mismatched-type columns as strings. `FindCoalesceColumns` and
 * `ResolveCoalesce` pick a coalesced field's first non-null source value, and `ResolveCalcType`
 * turns it into a string in the accessor's culture when the field is String-typed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Resources;

namespace TalmeVio.Data.JoinedQueries
{
    internal abstract class QueryExecutorBase
    {
        protected JoinedQueryAccessor _accessor;

        public abstract void Execute(JoinedQuery Query, RowsetReaderHandler Handler);

        internal QueryExecutorBase(JoinedQueryAccessor accessor)
        {
            _accessor = accessor;
        }

        protected List<RowsetColumn> GetCalculatedColumns(JoinedQuery Query, IEnumerable<Relational.JoinedQueryRowsetColumn> columns)
        {
            return _accessor.GetCalculatedColumns(Query, columns);
        }

        /// <summary>
        /// `cols` holds one index per join condition, with -1 for a column not found; only the
        /// first missing one is reported, and for the from side the column is looked up in the
        /// sub-query named by the condition's `FromQuery`.
        /// </summary>
        protected static void CheckColumns(JoinedQuery Query, JoinedQuery.QueryWithJoin subQuery, int[] cols, bool isFrom)
        {
            var missing = Array.IndexOf(cols, -1);

            if (missing == -1)
            {
                return;
            }

            var jc = subQuery.Join[missing];

            var missingColumn = isFrom ? jc.FromColumn : jc.ToColumn;
            var queryToTest = isFrom ? Query.Queries[jc.FromQuery] : subQuery;
            var subQueryDescription = GetSubQueryDescription(Query, queryToTest);

			string message;
			if (isFrom)
			{
				var toQueryDescription = GetSubQueryDescription(Query, subQuery);
				message = string.Format(TextResources.GetString("JoinedQueryColumnNotFoundInFrom"), missingColumn, subQueryDescription, toQueryDescription);
			}
			else
			{
				message = string.Format(TextResources.GetString("JoinedQueryColumnNotFoundInTo"), missingColumn, subQueryDescription);
			}

            throw new Exception(message);
        }

        protected static string GetSubQueryDescription(JoinedQuery Query, JoinedQuery.QueryWithJoin query)
        {
            if (!string.IsNullOrEmpty(query.Alias))
            {
                return query.Alias;
            }
            // Unaliased sub-queries are named by their 1-based position, so the third one is
            // "Query 3".
            return "Query " + (Query.Queries.IndexOf(query) + 1).ToString();
        }

		private bool CanRunParallel(JoinedQuery Query)
		{
			// A single sub-query on one of the connection types listed in the switch below forces
			// the whole joined query to run serially; a sub-query with no connection counts as
			// able to run in parallel.
			if (Query.Queries.Any(q => !CanRunParallel(q.Query.Connection?.Type)))
			{
				return false;
			}

			return true;
		}

		private bool CanRunParallel(ConnectionType? connType)
		{

			if (connType != null)
			{
				switch (connType)
				{
					case ConnectionType.ClientPackage:
					case ConnectionType.TableauHyper:
						return false;
				}
			}

			return true;
		}

		protected IEnumerable<Rowset> GetRowsetsSerial(JoinedQuery Query)
		{
			// As an iterator, each sub-query runs only when the consumer asks for the next rowset.
			foreach (var q in Query.Queries)
			{
				var rsr = new RowsetReader();
				_accessor._de.ExecuteQueryReader(q.Query, rsr);
				yield return rsr.Rowset;
			}
		}

		protected IEnumerable<Rowset> GetRowsetsParallel(JoinedQuery Query)
		{
			var retVal = new Task<Rowset>[Query.Queries.Count];
			int i = 0;
			// The identity is captured on the calling thread so each task runs its sub-query under
			// that same identity.
			var ident = System.Security.Principal.WindowsIdentity.GetCurrent();

			foreach (var q in Query.Queries)
			{
				var lqj = q;
				retVal[i] = Task.Run<Rowset>(() => {
					using (WindowsImpersonationScope.Impersonate(ident))
					{
						var rsr = new RowsetReader();
						_accessor._de.ExecuteQueryReader(lqj.Query, rsr);
						return rsr.Rowset;
					}
				});

				i++;
			}

			// All tasks are started before the first result is awaited; `Result` blocks in list
			// order and rethrows a task's failure wrapped in an `AggregateException`.
			foreach (var R in retVal)
			{
				yield return R.Result;
			}
		}

		protected IEnumerable<Tuple<JoinedQuery.QueryWithJoin, Rowset>> GetQueryResults(JoinedQuery Query)
		{
			Func<JoinedQuery, IEnumerable<Rowset>> f;

			if (Query.RunSerial || !CanRunParallel(Query))
			{
				f = GetRowsetsSerial;
			}
			else
			{
				f = GetRowsetsParallel;
			}

			// Zip pairs by position, which is correct only because both the serial and the
			// parallel sequence yield rowsets in `Query.Queries` order.
			return Query.Queries.Zip(f(Query), (q, r) => Tuple.Create(q,r));
		}

		protected static void GatherJoinConfig(JoinedQuery Query, List<Relational.JoinedQueryRowsetColumn> columns, JoinedQuery.QueryWithJoin qj, Rowset rs, out int[] fromColumns, out int[] toColumns, out JoinInformation jInfo, out StringComparer strcomp)
		{
			// From-side indexes point into the combined columns gathered so far and match on query
			// Guid plus field name; to-side indexes point into the new rowset and match on field
			// name only; -1 means not found.
			fromColumns = qj.Join.Select(join => columns.FindIndex(col => col.QueryGuid == join.FromQuery && col.FieldName == join.FromColumn)).ToArray();
			toColumns = qj.Join.Select(join => rs.Columns.FindIndex(col => col.FieldName == join.ToColumn)).ToArray();

			CheckColumns(Query, qj, fromColumns, true);
			CheckColumns(Query, qj, toColumns, false);

			jInfo = new JoinInformation(columns.Count, rs.Columns.Count);
			// A Sensitive join compares ordinally; any other setting compares ignoring case under
			// the current culture.
			strcomp = qj.Join.CaseSensitivity == CaseSensitivities.Sensitive ? StringComparer.Ordinal : StringComparer.CurrentCultureIgnoreCase;
		}

		protected static bool CanUseDefaultComparer(CaseSensitivities sensitivity, IList<Relational.JoinedQueryRowsetColumn> fromColumns, IList<RowsetColumn> toColumns, int[] fromIdxs, int[] toIdxs)
		{
			// Raw values can be compared only for a case-sensitive join whose paired columns have
			// identical types; for example Int32 to Int32 qualifies, while Int32 to String returns
			// false.
			if (sensitivity != CaseSensitivities.Sensitive)
			{
				return false;
			}

			for (int i = 0; i < fromIdxs.Length; i++)
			{
				var typeX = fromColumns[fromIdxs[i]].DataType;
				var typeY = toColumns[toIdxs[i]].DataType;

				if (typeX != typeY)
				{
					return false;
				}
			}

			return true;
		}

		protected class JoinFieldsComparer : IEqualityComparer<JoinFields>
		{
			private readonly StringComparer _strcomp;
			private readonly EqualityComparer<object> _objcomp;
			private readonly bool[] _textFields;

			public JoinFieldsComparer(IList<Relational.JoinedQueryRowsetColumn> fromColumns, IList<RowsetColumn> toColumns, int[] fromIdxs, int[] toIdxs, StringComparer strcomp)
			{
				_strcomp = strcomp;
				_objcomp = EqualityComparer<object>.Default;
				_textFields = new bool[fromIdxs.Length];

				for (int i = 0; i < fromIdxs.Length; i++)
				{
					var typeX = fromColumns[fromIdxs[i]].DataType;
					var typeY = toColumns[toIdxs[i]].DataType;

					// Mismatched types are compared as text, so an Int32 5 matches an Int64 5,
					// which boxed object equality would reject.
					_textFields[i] = (typeX == DataTypes.String || typeX != typeY);
				}
			}

			public int GetHashCode(JoinFields obj)
			{
				// Text fields are hashed through the same string comparer that `Equals` uses, so
				// keys differing only in case under an ignore-case join hash alike; nulls
				// contribute 0.
				var hash = 17;

				for (int i = 0; i < obj.Values.Length; i++)
				{
					int hashVal;
					if (obj.Values[i] == null)
					{
						hashVal = 0;
					}
					else if (_textFields[i])
					{
						hashVal = _strcomp.GetHashCode(ObjectToString(obj.Values[i]));
					}
					else
					{
						hashVal = obj.Values[i].GetHashCode();
					}

					hash = (hash * 29) + hashVal;
				}

				return hash;
			}

			public bool Equals(JoinFields x, JoinFields y)
			{
				// Both keys are assumed to have as many values as `_textFields`, which holds when
				// both sides' keys are built from equal-length join index arrays.
				for (int i = 0; i < x.Values.Length; i++)
				{
					if (_textFields[i])
					{
						if (!_strcomp.Equals(ObjectToString(x.Values[i]), ObjectToString(y.Values[i])))
						{
							return false;
						}
					}
					else if (!_objcomp.Equals(x.Values[i], y.Values[i]))
					{
						return false;
					}
				}

				return true;
			}
		}

		protected class JoinInformation
		{
			public JoinInformation(int fromCount, int toCount)
			{
				FromFieldCount = fromCount;
				ToFieldCount = toCount;
			}

			public int FromFieldCount { get; private set; }

			public int ToFieldCount { get; private set; }

			public JoinInformation Reverse()
			{
				return new JoinInformation(ToFieldCount, FromFieldCount);
			}
		}

		protected class JoinFields : IEquatable<JoinFields>
		{
			private readonly object[] _values;
			/// <summary>
			/// The hash is computed once and cached, so the values array must not change after the
			/// key is first hashed.
			/// </summary>
			private int? _hash;

			public JoinFields(object[] values)
			{
				_values = values;
			}

			public object[] Values { get { return _values; } }

			public override int GetHashCode()
			{
				if (!_hash.HasValue)
				{
					CalculateHashCode();
				}

				return _hash.Value;
			}

			private void CalculateHashCode()
			{
				var hash = 17;

				for (int i = 0; i < _values.Length; i++)
				{
					hash = (hash * 29) + (_values[i]?.GetHashCode() ?? 0);
				}

				_hash = hash;
			}

			public bool Equals(JoinFields other)
			{
				return TalmeVio.Collections.IList.Equals<object>(_values, other._values);
			}

			public override bool Equals(object obj)
			{
				return Equals((JoinFields)obj);
			}
		}

		/// <summary>
		/// Values are taken in join-condition order, so keys from the from side and the to side
		/// line up position by position.
		/// </summary>
		protected static JoinFields CreateJoinField(IReadOnlyList<object> row, int[] fields)
		{
			var val = new object[fields.Length];

			for (int i = 0; i < fields.Length; i++)
			{
				val[i] = row[fields[i]];
			}

			var key = new JoinFields(val);
			return key;
		}

		protected static object GetObject(object[] row, int index)
		{
			return row[index];
		}

		protected static string GetString(object[] row, int index)
		{
			return row[index] as string;
		}

		protected static string GetObjectToString(object[] row, int index)
		{
			return ObjectToString(GetObject(row, index));
		}

		protected static string ObjectToString(object obj)
		{
			return obj?.ToString();
		}

		/// <summary>
		/// Returns `count` nulls, the width given by the caller.
		/// </summary>
		protected static object[] CreateMissingArray(int count)
		{
			return new object[count];
		}

		protected static int[][] FindCoalesceColumns(JoinedQuery query, List<Relational.JoinedQueryRowsetColumn> originalColumns)
		{
			var retVal = new int[query.CalculatedFields.Count][];

			for (int i = 0; i < query.CalculatedFields.Count; i++)
			{
				if (query.CalculatedFields[i] is JoinedQuery.CoalescedField cf)
				{
					// A source field that cannot be found yields -1, which `ResolveCoalesce`
					// skips.
					var cols = cf.Fields.Select(f => originalColumns.FindIndex(c => c.QueryGuid == f.QueryGuid && c.FieldName == f.FieldName)).ToArray();
					retVal[i] = cols;
				}
				else
				{
					throw new NotImplementedException();
				}
			}

			return retVal;
		}

		/// <summary>
		/// For example, with `coalCols` [4, -1, 7], row[4] null and row[7] "x", the result is "x";
		/// if every candidate is null or -1, the result is null.
		/// </summary>
		protected static object ResolveCoalesce(IReadOnlyList<object> row, int[] coalCols)
		{
			for (int i = 0; i < coalCols.Length; i++)
			{
				if (coalCols[i] != -1 && row[coalCols[i]] != null)
				{
					return row[coalCols[i]];
				}
			}

			return null;
		}

		protected object ResolveCalcType(object val, DataTypes dataType)
		{
			// For String-typed fields, strings pass through and `IFormattable` values are
			// formatted in the accessor's culture (1.5 becomes "1,5" under a comma-decimal
			// culture); other non-null values use `ToString`, and null stays null. Values of other
			// types are returned unchanged.
			if (dataType == DataTypes.String)
			{
				var str = val as string;
				if (!(val is string))
				{
					str = (val as IFormattable)?.ToString(null, _accessor._currentCulture);

					if (str == null)
					{
						if (val == null)
						{
							return null;
						}

						str = val.ToString();
					}
				}

				return str;
			}

			return val;
		}
	}
}
