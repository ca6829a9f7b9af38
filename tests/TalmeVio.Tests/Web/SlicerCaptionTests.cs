using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.View;
using Xunit;

namespace TalmeVio.Tests.Web {
  public class SlicerCaptionTests {
    [Fact]
    public void ATabularSlicerWithNoColumnYetIsCaptionedSlicer() {
      // The caption provider Global.asax registers, asked for a slicer whose tabular query has no column yet.
      var slicer = new DimensionSlicer { DataSourceType = DataSourceTypes.Tabular, Query = new TabularReport() };
      Assert.Equal("Slicer", new CaptionProvider().GetCaption((IGuidObject)slicer));
    }
  }
}
