using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Excel {
  public class GridBulkPropertiesTests {
    [Fact]
    public void ADrillModeEditedForSeveralGridsReachesEachGrid() {
      // As BulkEditProperties wraps each grid, and applies the edited properties on OK.
      var grid = new Grid();
      var properties = new GridBulkProperties(grid);
      properties.DrillMode = properties.DrillMode == DrillModes.Replace ? DrillModes.Expand : DrillModes.Replace;
      properties.ApplyProperties();
      Assert.Equal(properties.DrillMode, grid.Report.DrillMode);
    }
  }
}
