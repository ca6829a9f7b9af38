/*
 * Serves queries whose data is an in-memory Rowset instead of a live database connection.
 * ExecuteQueryReader takes a RowsetQuery and hands its Rowset to a RowsetCacheReplayer, which
 * passes the rows to the caller's handler. Provider lookups answer with null, and pushdown support
 * is reported as none. The constructor and Cancel do nothing, and the only state the class keeps
 * is the StopImpersonatingDuringDataAccess flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using TalmeVio.Data.Access;
using TalmeVio.Data.PivotDefinition;

namespace TalmeVio.Data.Relational
{
	public class RowsetDataAccessor : IRelationalAccessor
	{
		public bool StopImpersonatingDuringDataAccess { get; set; }

		public RowsetDataAccessor(CultureInfo currentCulture)
		{
		}

		public object Settings { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

		public void ClearCache()
		{
			throw new NotImplementedException();
		}

		public void CloseConnection(RelationalConnection Conn)
		{
			throw new NotImplementedException();
		}

		public void CloseConnections()
		{
			throw new NotImplementedException();
		}

		public void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action)
		{
			throw new NotImplementedException();
		}

		public void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
		{
			// The cast requires Query to be a RowsetQuery; any other ITableQuery throws
			// InvalidCastException before the handler is called. Rows come from the Rowset held by
			// that query, not from RelationalConnection, which is null on a RowsetQuery.
			RowsetCacheReplayer rcr = new RowsetCacheReplayer(Handler, ((RowsetQuery)Query).Rowset);
			rcr.ExecuteReader();
		}

		public void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
		{
			throw new NotImplementedException();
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

		public Type GetCalculationDataType(CalculationTypes calcType)
		{
			throw new NotImplementedException();
		}

		public RowsetSchema GetColumns(ITableQuery Query)
		{
			throw new NotImplementedException();
		}

		public string GetCommandText(ITableQuery Query)
		{
			throw new NotImplementedException();
		}

		public string GetCommandText(RelationalConnection Conn, CustomInstruction Instr)
		{
			throw new NotImplementedException();
		}

		public string GetCommandTextWithoutParameters(ITableQuery Query)
		{
			// The rowset access doesn't support parameterised queries.
			// Send through the normal command text.
			return GetCommandText(Query);
		}

		public string GetConnectionString(RelationalConnection conn, bool withCredentials)
		{
			throw new NotImplementedException();
		}

		public string GetOleDbOrOdbcConnectionString(RelationalConnection conn, bool withCredentials)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Returns null for any connection, so callers get no provider type name from this
		/// accessor.
		/// </summary>
		public string GetManagedProviderType(RelationalConnection Conn)
		{
			return null;
		}

		public List<Dictionary<string, string>> GetDatabases(RelationalConnection conn)
		{
			throw new NotImplementedException();
		}

		public DbConnection GetDbConnection(RelationalConnection conn)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The connection is opened before it is returned and is not kept here, so the caller must
		/// close or dispose it. If Open throws, the unopened connection is not returned.
		/// </summary>
		public DbConnection GetOpenDbConnection(RelationalConnection conn)
		{
			var dbConn = GetDbConnection(conn);
			dbConn.Open();
			return dbConn;
		}

		public RowsetSchema GetParameters(ITableQuery Query)
		{
			throw new NotImplementedException();
		}

		public bool GetProviderSupportsProp(RelationalConnection Conn, string Prop)
		{
			throw new NotImplementedException();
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

		public List<Dictionary<string, string>> GetTables(ITableQuery Query)
		{
			throw new NotImplementedException();
		}

		public QueryTypes GetUsableQueryTypes(RelationalConnection conn)
		{
			throw new NotImplementedException();
		}

		public void RebuildQuery(ITableQuery Query)
		{
			throw new NotImplementedException();
		}

		public bool TryGetPivotDataDefinition(RelationalConnection Conn, out Database Db)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Returns null for every connection, so no token resource is named for rowset data.
		/// </summary>
		public string GetSecurityTokenResource(RelationalConnection Conn)
		{
			return null;
		}

		public bool ExecuteRelationalUpdates(ITableQuery query, List<TableDataEntryUpdateInstruction> batchUpdates, List<TableDataEntryDeleteInstruction> batchDeletes, List<TableDataEntryInsertInstruction> batchInserts, List<string> keyColumns, string tableName)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The query is not inspected; every query gets the same answer.
		/// </summary>
		public PushDownOperations.Types GetQuerySupportsPushdownOperations(ITableQuery query)
		{
			// This doesn't support anything remote.
			return PushDownOperations.Types.None;
		}

		/// <summary>
		/// The accessor holds no running command or reader, so there is nothing to stop and the
		/// call returns at once.
		/// </summary>
		public void Cancel()
		{
		}
	}
}
