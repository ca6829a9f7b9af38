/*
 * Checks how connection strings are built: the DataEngine's SQL Server string with and without a
 * port and integrated security, and the PostgreSQL and SQL Server accessors' strings with and
 * without credentials.
 */
using System.Data.SqlClient;
using System.Globalization;
using Serilog;
using TalmeVio.Data;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class SqlQueryDataTests {
    [Fact]
    public void TheSqlConnectionStringCarriesThePortAndTheSignIn() {
      var de = new DataEngine(CultureInfo.InvariantCulture, new TalmeVioLogger(new LoggerConfiguration().CreateLogger()));

      // With port "1433" the data source becomes host,port, and integrated security leaves UserID
      // empty although "me" was passed.
      var windows = new SqlConnectionStringBuilder(de.GenerateSQLConnectionString(ConnectionType.AnalysisServices, new StringVariable("127.0.0.1"), "1433", new StringVariable("sales"), "me", "secret", true));
      Assert.Equal("127.0.0.1,1433", windows.DataSource);
      Assert.Equal("sales", windows.InitialCatalog);
      Assert.True(windows.IntegratedSecurity);
      Assert.Equal("", windows.UserID);

      // A null port leaves the bare host, and with integrated security off the passed user and
      // password appear.
      var named = new SqlConnectionStringBuilder(de.GenerateSQLConnectionString(ConnectionType.AnalysisServices, new StringVariable("127.0.0.1"), null, new StringVariable("sales"), "me", "secret", false));
      Assert.Equal("127.0.0.1", named.DataSource);
      Assert.False(named.IntegratedSecurity);
      Assert.Equal("me", named.UserID);
      Assert.Equal("secret", named.Password);
    }

    [Fact]
    public void AConnectionStringAskedForWithoutCredentialsLeavesThePromptedPasswordOut() {
      // As the hosts do: the logger the accessors take from the service provider.
      ServiceProvider.RegisterSingleton<ITalmeVioLogger>(new TalmeVioLogger(new LoggerConfiguration().CreateLogger()));
      var cases = new (RelationalConnectionType type, TalmeVio.Data.Sql.DataAccessor accessor)[] {
        (RelationalConnectionType.PostgreSQL, new TalmeVio.Data.Sql.PostgreSQL.DataAccessor(CultureInfo.InvariantCulture)),
        (RelationalConnectionType.SQLServer, new TalmeVio.Data.Sql.SqlServer.DataAccessor(CultureInfo.InvariantCulture)),
      };
      foreach (var (type, accessor) in cases) {
        var conn = new RelationalConnection(type, "db.example", "sales", true) { PromptedUserID = "me", PromptedPassword = "secret" };
        // The second argument decides whether the prompted password is written into the string, so
        // the same connection is asked both ways.
        Assert.Contains("secret", accessor.GetConnectionString(conn, true));
        Assert.DoesNotContain("secret", accessor.GetConnectionString(conn, false));
      }
    }
  }
}
