/*
 * Contract for working with relational sources through RelationalConnection and ITableQuery. It
 * covers reading metadata (databases, tables, columns, parameters, stored queries), building
 * command text and connection strings, running queries through reader callbacks, applying batched
 * edits, and managing connections and caches. Metadata lookups return lists of string-to-string
 * dictionaries rather than typed objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using TalmeVio.Data.Formatting;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Access
{
    public interface IRelationalAccessor
    {
        bool StopImpersonatingDuringDataAccess { get; set; }

        void CloseConnections();
        void CloseConnection(RelationalConnection Conn);
        void ClearCache();
        /// <summary>
        /// Takes the query object itself and returns nothing, so any rebuilt state stays on that
        /// query.
        /// </summary>
        void RebuildQuery(ITableQuery Query);
        Type GetCalculationDataType(CalculationTypes calcType);
        List<Dictionary<string, string>> GetTables(ITableQuery Query);
        RowsetSchema GetColumns(ITableQuery Query);
        RowsetSchema GetParameters(ITableQuery Query);
        string GetCommandText(ITableQuery Query);
        /// <summary>
        /// Works from a connection and a CustomInstruction instead of an ITableQuery.
        /// </summary>
        string GetCommandText(RelationalConnection Conn, CustomInstruction Instr);
        string GetCommandTextWithoutParameters(ITableQuery Query);
        List<Dictionary<string, string>> GetDatabases(RelationalConnection conn);
        List<Dictionary<string, string>> GetStoredQueries(RelationalConnection conn);
        List<Dictionary<string, string>> GetStoredQueryParameters(QueryStoredInDataSource query);
        List<Dictionary<string, string>> GetStoredQueryPicklists(QueryStoredInDataSource query);
        /// <summary>
        /// Try pattern: the bool result says whether Db was filled in.
        /// </summary>
        bool TryGetPivotDataDefinition(RelationalConnection Conn, out TalmeVio.Data.PivotDefinition.Database Db);
        /// <summary>
        /// Updates, deletes and inserts arrive as three separate lists, together with the key
        /// column names and the target table name; the bool reports the outcome of the whole batch.
        /// </summary>
        bool ExecuteRelationalUpdates(ITableQuery query, List<TableDataEntryUpdateInstruction> batchUpdates,
            List<TableDataEntryDeleteInstruction> batchDeletes, List<TableDataEntryInsertInstruction> batchInserts,
            List<string> keyColumns, string tableName);
        PushDownOperations.Types GetQuerySupportsPushdownOperations(ITableQuery query);
        /// <summary>
        /// Handler-based reading; ExecuteDataReader below hands the raw IDataReader to an Action
        /// instead.
        /// </summary>
        void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler);
        void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler);
        /// <summary>
        /// Builds an instruction from text, which can then be passed to the ExecuteNonQuery
        /// overload that takes a CustomInstruction; the string overload skips that step.
        /// </summary>
        CustomInstruction CreateInstruction(string InstructionText);
        int ExecuteNonQuery(RelationalConnection Conn, CustomInstruction Instruction);
        int ExecuteNonQuery(RelationalConnection Conn, string Sql);
        void Cancel();
        void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action);
        QueryTypes GetUsableQueryTypes(RelationalConnection conn);
        /// <summary>
        /// withCredentials chooses whether the returned string includes credentials.
        /// </summary>
        string GetConnectionString(RelationalConnection conn, bool withCredentials);
        string GetOleDbOrOdbcConnectionString(RelationalConnection conn, bool withCredentials);
        string GetManagedProviderType(RelationalConnection conn);
        DbConnection GetDbConnection(RelationalConnection conn);
        /// <summary>
        /// Unlike GetDbConnection, the name says this returns the connection already opened.
        /// </summary>
        DbConnection GetOpenDbConnection(RelationalConnection conn);
        bool GetProviderSupportsProp(RelationalConnection Conn, string Prop);
        /// <summary>
        /// Typed as object, so callers must cast it to whatever settings type the implementation
        /// uses.
        /// </summary>
        object Settings { get; set; }

        string GetSecurityTokenResource(RelationalConnection Conn);
    }
}
