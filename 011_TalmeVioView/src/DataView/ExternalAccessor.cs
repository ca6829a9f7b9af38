/*
 * Provides the relational and external data-access interfaces for sources that are worksheet
 * ranges rather than database connections. Each query path, whether given an ITableQuery or
 * another object, ends in a private range helper. GetReader and GetRange resolve the query to a
 * range by testing RangeTable, IDataSourcedObject and IRangeContainer in that order, and they
 * throw for any other type. Schema reading, command text, row handlers and IDataReader callbacks
 * each build a new reader over that range with the stored culture. Several connection members
 * return null, false or None.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Model;

namespace TalmeVio.View.DataView
{
  public class ExternalAccessor : IExternalAccessor, IRelationalAccessor
  {
    public bool StopImpersonatingDuringDataAccess { get; set; }

    /// <summary>
    /// Passed to every reader that GetReader builds, so it governs how range cells are read.
    /// </summary>
    private CultureInfo _currentCulture;

    public ExternalAccessor(CultureInfo currentCulture)
    {
      _currentCulture = currentCulture;
    }

    public object Settings { get; set; }

    public Type GetCalculationDataType(CalculationTypes calcType)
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
      return null;
    }

    public DbConnection GetDbConnection(RelationalConnection Conn)
    {
      return null;
    }

    public DbConnection GetOpenDbConnection(RelationalConnection Conn)
    {
      var cs = GetDbConnection(Conn);
      cs.Open();
      return cs;
    }

    public string GetManagedProviderType(RelationalConnection Conn)
    {
      return null;
    }

    public void RebuildQuery(ITableQuery Query)
    {
    }

    public List<Dictionary<string, string>> GetTables(ITableQuery Query)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// An ITableQuery goes to the typed overload, which reaches the same helper as every other
    /// object, so both branches read the schema the same way.
    /// </summary>
    public RowsetSchema GetColumns(object Query)
    {
      if (Query is ITableQuery)
        return GetColumns((ITableQuery)Query);
      else
        return GetExcelColumns(Query);
    }

    public RowsetSchema GetColumns(ITableQuery Query)
    {
      return GetExcelColumns(Query);
    }

    public RowsetSchema GetParameters(ITableQuery Query)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Builds a reader with no row handler and reads only its schema table. The using block
    /// disposes the reader before the schema is returned.
    /// </summary>
    private RowsetSchema GetExcelColumns(object Query)
    {
      using (var reader = GetReader(Query, null).ToDataReader())
        return RowsetSchema.FromSchemaTable(reader.GetSchemaTable());
    }

    /// <summary>
    /// For range sources the command text is the range address rather than a query string.
    /// </summary>
    public string GetCommandText(object Query)
    {
      if (Query is ITableQuery)
        return GetCommandText((ITableQuery)Query);
      else
        return GetExcelCommandText(Query);
    }

    public string GetCommandText(ITableQuery Query)
    {
      return GetExcelCommandText(Query);
    }

    /// <summary>
    /// Range sources have no parameters, so this returns the same text as GetCommandText.
    /// </summary>
    public string GetCommandTextWithoutParameters(ITableQuery Query)
    {
      return GetCommandText(Query);
    }

    public string GetCommandText(RelationalConnection Conn, CustomInstruction Instr)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Uses GetRange, so a query type it does not recognize throws before any address is built.
    /// </summary>
    private string GetExcelCommandText(object query)
    {
      var range = GetRange(query);
      return range.GetAddress(true, true, true);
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

    /// <summary>
    /// Rows go to Handler as the reader works through the range. The IDataReader path below passes
    /// no handler.
    /// </summary>
    public void ExecuteQueryReader(object Query, RowsetReaderHandler Handler)
    {
      if (Query is ITableQuery)
        ExecuteQueryReader((ITableQuery)Query, Handler);
      else
        ExecuteExcelQueryReader(Query, Handler);
    }

    public void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
    {
      ExecuteExcelQueryReader(Query, Handler);
    }

    /// <summary>
    /// The handler is given to the reader's constructor, and ReadAll then drives every row through
    /// it.
    /// </summary>
    private void ExecuteExcelQueryReader(object Query, RowsetReaderHandler Handler)
    {
      var reader = GetReader(Query, Handler);
      reader.ReadAll();
    }

    public void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
    {
      throw new NotImplementedException();
    }

    public void ExecuteDataReader(object Query, Action<IDataReader> action)
    {
      if (Query is ITableQuery)
        ExecuteDataReader((ITableQuery)Query, action);
      else
        ExecuteExcelDataReader(Query, action);
    }

    public void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action)
    {
      ExecuteExcelDataReader(Query, action);
    }

    /// <summary>
    /// The reader is disposed as soon as action returns, so action must finish all reading inside
    /// the call and must not keep the reader.
    /// </summary>
    private void ExecuteExcelDataReader(object Query, Action<IDataReader> action)
    {
      using (var reader = GetReader(Query, null).ToDataReader())
        action(reader);
    }

    /// <summary>
    /// The order of the checks matters: an object that matches more than one type takes the first
    /// match. GetRange uses the same order, so command text and rows come from the same range.
    /// </summary>
    private ExcelDataReader GetReader(object Query, RowsetReaderHandler Handler)
    {
      if (Query is RangeTable)
        return new ExcelDataReader((RangeTable)Query, _currentCulture, Handler);
      if (Query is IDataSourcedObject)
        return new ExcelDataReader((IDataSourcedObject)Query, _currentCulture, Handler);
      if (Query is IRangeContainer)
        return new ExcelDataReader(((IRangeContainer)Query).Range, true, true, _currentCulture, Handler);

      throw new NotImplementedException();
    }

    /// <summary>
    /// An IDataSourcedObject supplies its DataRange here, while the other two types supply Range.
    /// </summary>
    private Range GetRange(object Query)
    {
      if (Query is RangeTable)
        return ((RangeTable)Query).Range;
      if (Query is IDataSourcedObject)
        return ((IDataSourcedObject)Query).DataRange;
      if (Query is IRangeContainer)
        return ((IRangeContainer)Query).Range;

      throw new NotImplementedException();
    }

    public bool TryGetPivotDataDefinition(RelationalConnection Conn, out Database Db)
    {
      // An out parameter must be assigned even when no pivot definition exists, hence the null.
      Db = null;
      return false;
    }

    public List<Dictionary<string, string>> GetDatabases(RelationalConnection conn)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// No query types are offered for a connection.
    /// </summary>
    public QueryTypes GetUsableQueryTypes(RelationalConnection conn)
    {
      return QueryTypes.None;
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

    /// <summary>
    /// No operations are pushed down, so any filtering or aggregation is left to the caller.
    /// </summary>
    public PushDownOperations.Types GetQuerySupportsPushdownOperations(ITableQuery query)
    {
      return PushDownOperations.Types.None;
    }

    public void Cancel()
    {
    }
  }
}
