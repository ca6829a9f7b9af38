/*
 * JSON model of tabular query responses: a list of tables, each with named and typed columns plus
 * rows of raw values. Two empty subclasses distinguish metadata responses from query results.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.ApplicationInsights
{
  internal class TablesResponse : AppInsightsResponse
  {
    [JsonProperty("tables")]
    public Table[] Tables { get; set; }

    [DebuggerDisplay("{TableName}")]
    internal class Table
    {
      [JsonProperty("name")]
      public string TableName { get; set; }

      [JsonProperty("columns")]
      public Column[] Columns { get; set; }
      
      /// <summary>
      /// Each row holds raw JSON values in the same order as Columns.
      /// </summary>
      [JsonProperty("rows")]
      public object[][] Rows { get; set; }
    }

    [DebuggerDisplay("{ColumnName}")]
    internal class Column
    {
      [JsonProperty("name")]
      public string ColumnName { get; set; }

      [JsonProperty("type")]
      public string DataType { get; set; }
    }
  }

  internal class QueryMetadata : TablesResponse
  {
  }

  internal class QueryResults : TablesResponse
  {
  }
}
