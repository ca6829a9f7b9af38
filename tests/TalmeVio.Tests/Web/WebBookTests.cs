using System.Globalization;
using SpreadsheetGear;
using Xunit;
using Single = TalmeVio.Web.SpreadsheetFunctions.ExcelFunctions.Single;

namespace TalmeVio.Tests.Web {
  public class WebBookTests {
    [Fact]
    public void TheSingleFunctionTheSiteRegistersPassesOnACellAndRefusesATable() {
      // FunctionRuntime adds SINGLE to the workbook set under the name Excel stores (_xlfn.) and the bare one.
      IWorkbookSet set = Factory.GetWorkbookSet(CultureInfo.InvariantCulture);
      set.Add(new Single(true));
      set.Add(new Single(false));
      IWorksheet sheet = set.Workbooks.Add().Worksheets[0];
      sheet.Cells["A1"].Value = 42d;
      sheet.Cells["B1"].Formula = "=_xlfn.SINGLE(A1)";
      sheet.Cells["C1"].Formula = "=SINGLE(A1:B2)";

      Assert.Equal(42d, sheet.Cells["B1"].Value);
      Assert.Equal(ValueError.Value, sheet.Cells["C1"].Value);
    }
  }
}
