/*
 * Runs a real SQL query end to end: Npgsql creates a uniquely named table, a DataEngine with the
 * PostgreSQL accessor registered runs a grouped SELECT through a RelationalConnection, and the
 * result lands in a Rowset. Connection settings come from environment variables with local
 * defaults, and the finally block drops the table even when an assertion fails.
 */
using System;
using System.Globalization;
using System.Linq;
using Npgsql;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class RelationalQueryTests {
    /// <summary>
    /// An unset variable and an empty one both fall back to the default.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is string v && v.Length > 0 ? v : fallback;

    [Fact]
    public void ASqlQueryRunsThroughTheDataEngineAgainstPostgreSql() {
      string host = Env("TALMEVIO_PG_HOST", "127.0.0.1"), port = Env("TALMEVIO_PG_PORT", "5432"), database = Env("TALMEVIO_PG_DATABASE", "talmevio_test");
      string user = Env("TALMEVIO_PG_USER", "talmevio"), password = Env("TALMEVIO_PG_PASSWORD", "talmevio");
      // The "N" format gives 32 hex digits with no hyphens, so the name stays a plain identifier
      // and concurrent runs get separate tables.
      var table = "sales_" + Guid.NewGuid().ToString("N");

      // Test setup through Npgsql: a small table.
      var setup = new NpgsqlConnectionStringBuilder { Host = host, Port = int.Parse(port), Database = database, Username = user, Password = password }.ConnectionString;
      using (var conn = new NpgsqlConnection(setup)) {
        conn.Open();
        using (var cmd = new NpgsqlCommand($"CREATE TABLE {table} (region text, amount double precision)", conn)) cmd.ExecuteNonQuery();
        foreach (var (region, amount) in new[] { ("North", 10.5), ("South", 3.0), ("North", 4.5) })
          using (var cmd = new NpgsqlCommand($"INSERT INTO {table} VALUES (@r, @a)", conn)) {
            cmd.Parameters.AddWithValue("r", region);
            cmd.Parameters.AddWithValue("a", amount);
            cmd.ExecuteNonQuery();
          }
      }

      try {
        // As the hosts do: the logger the accessors take from the service provider.
        var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
        ServiceProvider.RegisterSingleton<ITalmeVioLogger>(logger);
        var de = new DataEngine(CultureInfo.InvariantCulture, logger);
        ((IDataAccessorRegistrar)de).Register(RelationalConnectionType.PostgreSQL, ctx => new TalmeVio.Data.Sql.PostgreSQL.DataAccessor(ctx.Culture));

        // The credentials go in as prompted values, and the port is passed as a string connection
        // property rather than to the constructor.
        var relconn = new RelationalConnection(RelationalConnectionType.PostgreSQL, host, database, true) { PromptedUserID = user, PromptedPassword = password };
        relconn.Properties["Port"] = port;
        var query = new SqlQuery { RelationalConnection = relconn, CommandText = $"SELECT region, SUM(amount) AS total FROM {table} GROUP BY region ORDER BY region" };

        var reader = new RowsetReader { Rowset = new Rowset() };
        de.ExecuteQueryReader(query, reader);

        Assert.Equal(new[] { "region", "total" }, reader.Rowset.Columns.Select(c => c.FieldName));
        // North sums 10.5 + 4.5 = 15 and South is 3; converting to double and printing with the
        // invariant culture keeps the check independent of the numeric type the rowset holds.
        Assert.Equal(new[] { "North|15", "South|3" }, reader.Rowset.Data.Select(r => $"{r[0]}|{Convert.ToDouble(r[1], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)}"));
      } finally {
        using (var conn = new NpgsqlConnection(setup)) {
          conn.Open();
          using (var cmd = new NpgsqlCommand($"DROP TABLE {table}", conn)) cmd.ExecuteNonQuery();
        }
      }
    }
  }
}
