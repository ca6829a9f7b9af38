/*
 * Round-trips report definitions through XML inside an UnknownElementReader scope using the
 * default reader: a grid report with a non-empty row axis, a member selection and a cube, then a
 * tabular report with a page filter.
 */
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class ReportXmlTests {
    [Fact]
    public void ASavedGridDefinitionReadsBackToTheSameDefinition() {
      var report = new Report { Connection = new Connection(ConnectionType.AnalysisServices, "127.0.0.1", "Sales", "Budget") };
      var rows = report.Axes[Axes.Rows];
      rows.NonEmpty = true;
      var region = new Dimension { UniqueName = "[Region].[Region]" };
      rows.Dimensions.Add(region);
      var set = new MemberSet();
      set.MemberSelections.Add(new MemberSelection(new Member { UniqueName = "[Region].[Region].&[N]" }, MemberSelectionType.NextX, 2));
      region.MemberSets.Add(set);

      var loaded = new Report();
      using (new UnknownElementReader(DefaultUnknownElementReader.ReadCustomXml))
        loaded.Xml = report.Xml;

      // The saved and reloaded XML must match exactly, and the checks below confirm the values
      // themselves survived, not just the text.
      Assert.Equal(report.Xml, loaded.Xml);
      Assert.True(loaded.Axes[Axes.Rows].NonEmpty);
      var selection = loaded.Axes[Axes.Rows].Dimensions[0].MemberSets[0].MemberSelections[0];
      Assert.Equal(("[Region].[Region].&[N]", MemberSelectionType.NextX, 2), (((Member)selection.Item).UniqueName, selection.SelectionType, selection.Offset.Value));
      Assert.Equal("Budget", loaded.Connection.Cube.Value);
    }

    [Fact]
    public void ASavedTableReportReadsBackWithItsPageFilter() {
      var report = new TabularReport { SelectFilter = new TablePage { Skip = new IntVariable(5) } };

      var loaded = new TabularReport();
      using (new UnknownElementReader(DefaultUnknownElementReader.ReadCustomXml))
        SerialisableObject.SetXml(loaded, SerialisableObject.GetXml(report));

      // IsType also checks that the filter is rebuilt as a TablePage and not as some other filter
      // type.
      Assert.Equal(5, Assert.IsType<TablePage>(loaded.SelectFilter).Skip.Value);
    }
  }
}
