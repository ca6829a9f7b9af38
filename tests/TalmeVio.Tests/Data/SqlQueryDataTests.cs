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

      var windows = new SqlConnectionStringBuilder(de.GenerateSQLConnectionString(ConnectionType.AnalysisServices, new StringVariable("127.0.0.1"), "1433", new StringVariable("sales"), "me", "secret", true));
      Assert.Equal("127.0.0.1,1433", windows.DataSource);
      Assert.Equal("sales", windows.InitialCatalog);
      Assert.True(windows.IntegratedSecurity);
      Assert.Equal("", windows.UserID);

      var named = new SqlConnectionStringBuilder(de.GenerateSQLConnectionString(ConnectionType.AnalysisServices, new StringVariable("127.0.0.1"), null, new StringVariable("sales"), "me", "secret", false));
      Assert.Equal("127.0.0.1", named.DataSource);
      Assert.False(named.IntegratedSecurity);
      Assert.Equal("me", named.UserID);
      Assert.Equal("secret", named.Password);
    }
  }
}
