/*
 * Wraps a fresh SpreadsheetGear worksheet in a WebSheet, inserts at A1 with a downward shift, and
 * checks that A1's value moves to A2 while B1 stays empty.
 */
using System.Globalization;
using TalmeVio.Collections;
using TalmeVio.Web.Mvc.Model;
using Xunit;

namespace TalmeVio.Tests.Web {
  public class WebSheetTests {
    [Fact]
    public void InsertingACellWithShiftDownMovesTheSheetCellDown() {
      // Shift-down moves the sheet cell down, as the cell grid shifts.
      SpreadsheetGear.IWorksheet ssg = SpreadsheetGear.Factory.GetWorkbookSet(CultureInfo.InvariantCulture).Workbooks.Add().Worksheets[0];
      ssg.Cells["A1"].Value = "x";
      var sheet = new WebSheet(TalmeVio.Tests.WebSite.SpreadsheetControlsTests.NewBook(), ssg);

      // The four zero bounds select A1 alone, so only column A shifts and B1 is left untouched.
      sheet.InsertCells(0, 0, 0, 0, InsertShiftDirection.Down, InsertedValueHandling.Automatic);

      Assert.Equal("x", ssg.Cells["A2"].Value);
      Assert.Null(ssg.Cells["B1"].Value);
    }
  }
}
