using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Xml.Serialization;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class KpiPartTests {
    [Fact]
    public void AKpiPartKeepsItsPartThroughTheXml() {
      var part = new KpiPart("Sales", "Margin") { Part = KpiParts.Goal };

      var loaded = new KpiPart("", "");
      SerialisableObject.SetXml(loaded, SerialisableObject.GetXml(part));

      Assert.Equal(KpiParts.Goal, loaded.Part);
      Assert.Equal(("Sales", "Margin"), (loaded.TableName, loaded.ColumnName));
    }
  }
}
