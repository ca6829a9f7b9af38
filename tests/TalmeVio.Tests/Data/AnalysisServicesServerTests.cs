using System;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices.Server;
using TalmeVio.Data.Server;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class AnalysisServicesServerTests {
    [Fact]
    public void TheRolesConnectionStringCarriesTheSignInAndServerPropertiesButNotTheProductsOwn() {
      // XL3_SERVER_CAPTION and the empty Roles must not reach the string. Timeout passes through,
      // and MDX Compatibility=2 is appended when it is unset.
      var conn = new Connection(ConnectionType.AnalysisServices, "127.0.0.1", "Sales", "Cube") { UserID = "me", Password = "secret", RequiresPassword = new BoolVariable(true) };
      conn.Properties["Timeout"] = "30";
      conn.Properties["XL3_SERVER_CAPTION"] = "Ours";
      conn.Properties["Roles"] = "";

      Assert.Equal("Data Source=127.0.0.1;Catalog=Sales;Application Name=TalmeVio;LocaleIdentifier=2057;User ID=me;Password=secret;Timeout=30;MDX Compatibility=2;",
        new ServerAccessor(new CultureInfo("en-GB")).GetAdomdConnectionString(conn));

      // An explicit MDX Compatibility replaces the default and still comes last.
      conn.Properties["MDX Compatibility"] = "1";
      Assert.EndsWith(";Timeout=30;MDX Compatibility=1;", new ServerAccessor(new CultureInfo("en-GB")).GetAdomdConnectionString(conn));
    }

    [Fact]
    public void RolesAreAskedOfAnAnalysisServicesServerAndRefusedForOtherSources() {
      var engine = new ServerEngine(CultureInfo.InvariantCulture);

      // A TM1 connection is refused with ArgumentException before any server is asked.
      Assert.Throws<ArgumentException>(() => engine.GetRoles(new Connection(ConnectionType.TM1, "127.0.0.1", "Sales", "Cube"), true, true));
      // An Analysis Services connection goes on to the server, which can't be reached here.
      Assert.Throws<Microsoft.AnalysisServices.ConnectionException>(() => engine.GetRoles(new Connection(ConnectionType.AnalysisServicesTabularVertipaq, "127.0.0.1", "Sales", "Cube"), true, true));
    }
  }
}
