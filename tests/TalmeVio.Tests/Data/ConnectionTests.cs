using System.Linq;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class ConnectionTests {
    [Fact]
    public void AnOfficeConnectionStringBecomesAConnectionOfItsProvidersType() {
      // MSOLAP maps to AnalysisServices and Initial Catalog to the database. The second argument
      // names the cube, and credentials move into their own fields.
      var conn = Connection.FromConnectionString("Provider=MSOLAP.8;Data Source=127.0.0.1;Initial Catalog=Sales;User ID=me;Password=secret;Locale Identifier=2057", "Budget");

      Assert.Equal(ConnectionType.AnalysisServices, conn.Type);
      Assert.Equal(new[] { "127.0.0.1", "Sales", "Budget" }, new[] { conn.Server.Value, conn.Database.Value, conn.Cube.Value });
      Assert.Equal(("me", "secret", true), (conn.UserID, conn.Password, conn.RequiresPassword.Value));
      // Only the keys with no dedicated field stay as properties, in their original order.
      Assert.Equal(new[] { "Provider", "Locale Identifier" }, conn.Properties.Keys.ToArray());

      // The MDrmSap provider maps to SapBW.
      Assert.Equal(ConnectionType.SapBW, Connection.FromConnectionString("Provider=MDrmSap.2;Data Source=127.0.0.1", null).Type);
    }

    [Fact]
    public void ASavedConnectionReadsBackWithItsWritebackIdAndWithoutAnUnsavedPassword() {
      var saved = new Connection(ConnectionType.AnalysisServices, "127.0.0.1", "Sales", "Budget") {
        Id = 7, Name = "Budget", UserID = "me", Password = "secret",
        WritebackSettingType = ConnectionWritebackSettingType.ConnectionId, WritebackConnectionId = 4, WritebackTimeout = 0,
      };
      saved.Properties["Timeout"] = "30";

      var loaded = new Connection();
      // The reader for unknown XML elements is only in effect while the Xml setter runs inside
      // this using.
      using (new UnknownElementReader(DefaultUnknownElementReader.ReadCustomXml))
        loaded.Xml = saved.Xml;

      // Equality holds even though the credentials were not read back.
      Assert.True(loaded.EqualsAndSameId(saved));
      Assert.Equal("Budget", loaded.Name);
      Assert.Equal((ConnectionWritebackSettingType.ConnectionId, 4), (loaded.WritebackSettingType, loaded.WritebackConnectionId));
      // A WritebackTimeout of 0 round-trips as 0, not null, and an unset CommandTimeout stays
      // null.
      Assert.Equal(((int?)0, (int?)null), (loaded.WritebackTimeout, loaded.CommandTimeout));
      Assert.Equal(((string)null, (string)null), (loaded.UserID, loaded.Password));
      // Property keys are looked up ignoring case.
      Assert.Equal("30", loaded.Properties["timeout"]);
    }

    [Fact]
    public void EveryPasswordIsLeftOutOfALoggedConnectionString() {
      // Both pwd and password pairs are dropped, each with its separator.
      Assert.Equal("a=1;b=2", "a=1;pwd=x;password=y;b=2".SanitiseConnectionString());
    }
  }
}
