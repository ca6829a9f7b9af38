/*
 * Converts a bottom-five ranking that excludes nulls into a Qlik dimension function, writes it to
 * XML, reads that into a fresh instance and checks the counted-other spec and the null suppression
 * that came back.
 */
using System.IO;
using System.Xml;
using Qlik.Engine;
using TalmeVio.Data.Qlik.QlikReportDefinition;
using TalmeVio.Data.ReportDefinition;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class QlikDimensionFunctionTests {
    [Fact]
    public void ABottomRankingBecomesACountedOtherSpecThatSurvivesTheReportXml() {
      var ranking = new Ranking { IsTop = new BoolVariable(false), Count = new IntVariable(5), ExcludeNulls = true };
      var func = QlikDimensionFunction.Convert(ranking);

      var sw = new StringWriter();
      // Disposing the writer flushes it, so the StringWriter holds the whole element before it is
      // read back.
      using (var w = XmlWriter.Create(sw)) func.WriteXml(w);
      var read = new QlikDimensionFunction();
      using (var r = XmlReader.Create(new StringReader(sw.ToString()))) { r.MoveToContent(); read.ReadXml(r); }

      var spec = read.QlikDimensionDef.OtherTotalSpec;
      Assert.True(read.QlikDimensionDef.NullSuppression);
      Assert.Equal(OtherMode.OTHER_COUNTED, spec.OtherMode);
      Assert.Equal(OtherSortMode.OTHER_SORT_ASCENDING, spec.OtherSortMode);
      Assert.Equal("5", (string)spec.OtherCounted);
    }
  }
}
