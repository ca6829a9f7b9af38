using System;
using System.Collections.Generic;
using System.Globalization;
using Npgsql;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.Providers;
using TalmeVio.Data.Relational;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Queries;
using Xunit;
using PivotLookups = TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable.QueryExecutor;

namespace TalmeVio.Tests.Data {
  public class PivotViewLookupTests {
    /// <summary>
    /// An empty variable is treated like a missing one, and the fallback is used.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is string v && v.Length > 0 ? v : fallback;

    [Fact]
    public void LookupsOnAPivotViewAggregateTheRowsOfItsSqlQueryInMemory() {
      string host = Env("TALMEVIO_PG_HOST", "127.0.0.1"), port = Env("TALMEVIO_PG_PORT", "5432"), database = Env("TALMEVIO_PG_DATABASE", "talmevio_test");
      string user = Env("TALMEVIO_PG_USER", "talmevio"), password = Env("TALMEVIO_PG_PASSWORD", "talmevio");
      // A random table name keeps concurrent runs apart, and the finally block drops it.
      var table = "sales_" + Guid.NewGuid().ToString("N");
      var setup = new NpgsqlConnectionStringBuilder { Host = host, Port = int.Parse(port), Database = database, Username = user, Password = password }.ConnectionString;
      void Run(string sql) { using (var c = new NpgsqlConnection(setup)) { c.Open(); using (var cmd = new NpgsqlCommand(sql, c)) cmd.ExecuteNonQuery(); } }
      // North sums 10.5 + 4.5 + 1 = 16, South sums 3, and there are 4 rows in total.
      Run($"CREATE TABLE {table} (region text, amount double precision); INSERT INTO {table} VALUES ('North', 10.5), ('South', 3), ('North', 4.5), ('North', 1)");

      try {
        // As the hosts do: the standard providers on an engine whose logger the accessors share.
        var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
        ServiceProvider.RegisterSingleton<ITalmeVioLogger>(logger);
        var de = new DataEngine(CultureInfo.InvariantCulture, logger);
        StandardDataProviders.Register(de);

        // A pivot view (held in memory) over a SQL query, as the pivot definition dialog leaves it, registered and connected as the add-in does.
        var relconn = new RelationalConnection(RelationalConnectionType.PostgreSQL, host, database, true) { PromptedUserID = user, PromptedPassword = password };
        relconn.Properties["Port"] = port;
        var db = new Database { Name = "Sales", Type = ConnectionType.PivotTable, StorageMode = StorageModes.Molap,
          DataSource = new SqlQuery { RelationalConnection = relconn, CommandText = $"SELECT region, amount FROM {table}" } };
        var cube = new Cube { Name = "Pivot View" };
        var region = new Dimension { UniqueName = "[Region]", Caption = "Region" };
        var hier = new Hierarchy { UniqueName = "[Region].[Region]", Caption = "Region" };
        // PostgreSQL returns unquoted column names in lower case, so Field must be "region" to
        // match.
        hier.Levels.Add(new Level { UniqueName = "[Region].[Region].[Region]", Caption = "Region", Field = "region" });
        region.Hierarchies.Add(hier);
        cube.Dimensions.Add(region);
        // The count measure has no field and counts rows.
        cube.Measures.Add(new Measure { UniqueName = "[Measures].[Rows]", Caption = "Rows", Aggregate = AggregateTypes.Count });
        cube.Measures.Add(new Measure { UniqueName = "[Measures].[Amount]", Caption = "Amount", Field = "amount", Aggregate = AggregateTypes.Sum });
        db.Cubes.Add(cube);
        de.RegisterDatabase(db, "book1");
        // The connection reaches the registered database through session "book1" and the database
        // guid, given both as Server and as XL3_DB_GUID.
        var conn = new Connection { Type = ConnectionType.PivotTable, SessionID = "book1", Server = new StringVariable(db.Guid.ToString()), Database = new StringVariable("Sales"), Cube = new StringVariable("Pivot View"), Id = 1 };
        conn.Properties["XL3_DB_GUID"] = db.Guid.ToString();

        var hiers = new[] { "[Measures]", "[Region].[Region]" };
        var query = new LookupQueryWithMembersOnWhere(1, hiers);
        // Each request names one member per entry of hiers, in the same order, and its result is
        // keyed by the cell address.
        query.AddRequest(new[] { "[Measures].[Amount]", "[Region].[Region].&[North]" }, "Sheet1!B2");
        query.AddRequest(new[] { "[Measures].[Amount]", "[Region].[Region].&[South]" }, "Sheet1!B3");
        // The All member of Region counts every row, giving 4.
        query.AddRequest(new[] { "[Measures].[Rows]", "[Region].[Region].[All]" }, "Sheet1!B4");
        var numbers = new Dictionary<string, double?>();
        new PivotLookups(null, de, null).Execute(conn, query, new DynamicallyGeneratedMembers(), numbers, new Dictionary<string, string>());

        // The query's Exception is checked first so that a failure is not hidden behind a mismatch
        // in the numbers.
        Assert.Null(query.Exception);
        Assert.Equal(new Dictionary<string, double?> { ["Sheet1!B2"] = 16, ["Sheet1!B3"] = 3, ["Sheet1!B4"] = 4 }, numbers);
      } finally {
        Run($"DROP TABLE {table}");
      }
    }
  }
}
