/*
 * Adapts a joined query (a list of sub-queries plus calculated fields) to the relational accessor
 * interface by passing each sub-query to the data engine `_de` and combining what comes back.
 * Rebuilds and command text go out to every sub-query in list order. The column schema is every
 * sub-query's columns in that order, followed by calculated columns whose ordinals continue after
 * them. Row reading is handed to an executor chosen by the query's `ExecuteUseDataRows` flag, and
 * the data-reader path replays the rows collected that way. Connection, provider and stored-query
 * members return fixed values, return nothing, or throw.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using TalmeVio.Data.Access;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.JoinedQueries
{
	/// <summary>
	/// Executors built here keep a reference to this accessor and read `_de` and `_currentCulture`
	/// from it, so both fields stay internal rather than private.
	/// </summary>
	internal class JoinedQueryAccessor : IRelationalAccessor
	{
		/// <summary>
		/// Culture used by `ResolveCalcType` when it formats non-string values of String-typed
		/// calculated columns.
		/// </summary>
		internal System.Globalization.CultureInfo _currentCulture;
		/// <summary>
		/// Engine that rebuilds, describes and executes each individual sub-query; executors also
		/// call it directly to fetch rowsets.
		/// </summary>
		internal DataEngine _de;

		public JoinedQueryAccessor(System.Globalization.CultureInfo currentCulture, DataEngine de)
		{
			_currentCulture = currentCulture;
			_de = de;
		}

		public bool StopImpersonatingDuringDataAccess { get; set; }

		public object Settings { get; set; }

		public Type GetCalculationDataType(TalmeVio.Data.Relational.CalculationTypes calcType)
		{
			return null;
		}

		public bool GetProviderSupportsProp(RelationalConnection Conn, string Prop)
		{
			return false;
		}

		public string GetConnectionString(RelationalConnection Conn, bool withCredentials)
		{
			return null;
		}

		public string GetOleDbOrOdbcConnectionString(RelationalConnection conn, bool withCredentials)
		{
			throw new NotImplementedException();
		}

		public DbConnection GetDbConnection(RelationalConnection Conn)
		{
			return null;
		}

		public DbConnection GetOpenDbConnection(RelationalConnection conn)
		{
			var dbConn = GetDbConnection(conn);
			dbConn.Open();
			return dbConn;
		}

		public string GetManagedProviderType(RelationalConnection Conn)
		{
			return null;
		}

		public void RebuildQuery(ITableQuery Query)
		{
			// The cast means any `ITableQuery` that is not a `JoinedQuery` fails here with an
			// `InvalidCastException`.
			foreach (var q in ((JoinedQuery)Query).Queries)
			{
				_de.RebuildQuery(q.Query);
			}
		}

		public string GetCommandText(ITableQuery Query)
		{
			var sq = new StringBuilder();
			// The separator starts empty so the text has no leading blank lines; for sub-queries
			// with text A and B the result is A, a blank line, then B, and with no sub-queries it
			// is an empty string.
			var sep = "";
			foreach (var q in ((JoinedQuery)Query).Queries)
			{
				sq.Append(sep + _de.GetCommandText(q.Query));
				sep = System.Environment.NewLine + System.Environment.NewLine;
			}

			return sq.ToString();
		}

		public string GetCommandTextWithoutParameters(ITableQuery Query)
		{
			return GetCommandText(Query);
		}

		public string GetCommandText(RelationalConnection Conn, CustomInstruction Instr)
		{
			throw new NotImplementedException();
		}

		public RowsetSchema GetColumns(ITableQuery Query)
		{
			var schema = new RowsetSchema();

			var relColumns = new List<JoinedQueryRowsetColumn>();
			var Q = (JoinedQuery)Query;

			foreach (var q in Q.Queries)
			{
				// Schema count before adding this sub-query is the ordinal of its first column; if
				// the first sub-query has 3 columns, the second one's columns get ordinals 3 and
				// 4.
				var initialCount = schema.Count;
				var columns = _de.GetColumns(q.Query);

				schema.AddRange(columns);
				// Each column is tagged with its sub-query's Guid so that calculated fields can
				// later find it by (query, field name) even when two sub-queries share a field
				// name.
				relColumns.AddRange(columns.Select((c, i) => new JoinedQueryRowsetColumn(q.Guid, c, initialCount + i, c.FieldName, c.Caption, c.DataType)));
			}

			// Calculated columns go after all sub-query columns, because `GetCalculatedColumns`
			// numbers them from the count of `relColumns`.
			GetCalculatedColumns(Q, relColumns).ForEach(c => schema.AddCloneFromRowsetColumn(c));

			return schema;
		}

		public RowsetSchema GetParameters(ITableQuery Query)
		{
			throw new NotImplementedException();
		}

		internal List<RowsetColumn> GetCalculatedColumns(JoinedQuery Query, IEnumerable<JoinedQueryRowsetColumn> columns)
		{
			var retVal = new List<RowsetColumn>();
			// Calculated field i gets ordinal `calcIdxStart + i`, so with 5 sub-query columns the
			// first calculated column is ordinal 5.
			var calcIdxStart = columns.Count();

			for (int i = 0; i < Query.CalculatedFields.Count; i++)
			{
				var cc = Query.CalculatedFields[i];

				DataTypes dt;
				if (cc is JoinedQuery.CoalescedField cf)
				{
					// Referenced fields that match no column are dropped here rather than raising
					// an error.
					var selectedColumns = cf.Fields.Select(f => columns.FirstOrDefault(c => c.QueryGuid == f.QueryGuid && c.FieldName == f.FieldName)).Where(c => c != null).ToArray();

					// Guess the data type
					var guessType = (selectedColumns.Length == 0 ? DataTypes.String : selectedColumns[0].DataType);

					// The found columns' shared type is kept only if all of them agree: Int32 and
					// Int32 give Int32, Int32 and Double give String, and no found columns give
					// String.
					dt = (selectedColumns.All(f => f.DataType == guessType) ? guessType : DataTypes.String);
				}
				else
				{
					throw new NotImplementedException();
				}

				retVal.Add(new RowsetColumn(calcIdxStart + i, cc.Name, cc.Caption, dt, 0));
			}

			return retVal;
		}

		public CustomInstruction CreateInstruction(string InstructionText)
		{
			throw new NotImplementedException();
		}

		public int ExecuteNonQuery(RelationalConnection Conn, CustomInstruction Instruction)
		{
			throw new NotImplementedException();
		}

		public int ExecuteNonQuery(RelationalConnection Conn, string Sql)
		{
			throw new NotImplementedException();
		}

		public void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
		{
			ExecuteQueryReader((JoinedQuery)Query, Handler);
		}

		public void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
		{
			throw new NotImplementedException();
		}

		public void ExecuteQueryReader(JoinedQuery Query, RowsetReaderHandler Handler)
		{
			QueryExecutorBase qe;

			// The two executors take the same query and handler; only this flag decides which one
			// runs it.
			if (!Query.ExecuteUseDataRows)
			{
				qe = new ArrayQueryExecutor(this);
			}
			else
			{
				qe = new DataRowQueryExecutor(this);
			}

			qe.Execute(Query, Handler);
		}

		public List<Dictionary<string, string>> GetTables(ITableQuery Query)
		{
			throw new NotImplementedException();
		}

		public void ExecuteDataReader(ITableQuery Query, System.Action<System.Data.IDataReader> action)
		{
			ExecuteDataReader((JoinedQuery)Query, action);
		}

		public void ExecuteDataReader(JoinedQuery Query, Action<System.Data.IDataReader> action)
		{
			// The whole joined result is read into memory first, so the action receives a reader
			// only after every sub-query has finished.
			var rsr = new RowsetReader();
			ExecuteQueryReader(Query, rsr);
			var rs = new RowsetCacheReplayer(null, rsr.Rowset);
			action(rs.ToDataReader());
		}

		public bool TryGetPivotDataDefinition(RelationalConnection Conn, out TalmeVio.Data.PivotDefinition.Database Db)
		{
			Db = null;
			return false;
		}

		public List<Dictionary<string, string>> GetDatabases(RelationalConnection conn)
		{
			throw new NotImplementedException();
		}

		public QueryTypes GetUsableQueryTypes(RelationalConnection conn)
		{
			return QueryTypes.Sql;
		}

		public void CloseConnections()
		{
		}

		public void CloseConnection(RelationalConnection Conn)
		{
		}

		public void ClearCache()
		{
		}

		public List<Dictionary<string, string>> GetStoredQueries(RelationalConnection conn)
		{
			throw new NotImplementedException();
		}

		public List<Dictionary<string, string>> GetStoredQueryParameters(QueryStoredInDataSource query)
		{
			throw new NotImplementedException();
		}

		public List<Dictionary<string, string>> GetStoredQueryPicklists(QueryStoredInDataSource query)
		{
			throw new NotImplementedException();
		}

		public string GetSecurityTokenResource(RelationalConnection Conn)
		{
			return null;
		}

		public bool ExecuteRelationalUpdates(ITableQuery query, List<TableDataEntryUpdateInstruction> batchUpdates, List<TableDataEntryDeleteInstruction> batchDeletes, List<TableDataEntryInsertInstruction> batchInserts, List<string> keyColumns, string tableName)
		{
			throw new NotImplementedException();
		}

		public PushDownOperations.Types GetQuerySupportsPushdownOperations(ITableQuery query)
		{
			return PushDownOperations.Types.None;
		}

		public void Cancel()
		{
		}
	}
}
