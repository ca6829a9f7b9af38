using TalmeVio.Data.Alias;
using TalmeVio.Xml.Serialization;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class ConnectionAliasTests {
    [Fact]
    public void AConnectionAliasWithNoAliasesWritesOnlyItsOuterElementAndReadsBack() {
      var xml = SerialisableObject.GetXml(new ConnectionAlias());

      Assert.EndsWith("<connectionalias />", xml);
      var loaded = new ConnectionAlias();
      SerialisableObject.SetXml(loaded, xml);
      Assert.False(loaded.HasAliases());
    }
  }
}
