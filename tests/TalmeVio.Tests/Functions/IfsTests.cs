/*
 * Runs the site's IFS function in a SpreadsheetGear workbook with A1 set to 5 and checks the value
 * B1 calculates.
 */
using System.Globalization;
using SpreadsheetGear;
using TalmeVio.Web.SpreadsheetFunctions.ExcelFunctions;
using Xunit;

namespace TalmeVio.Tests.Functions {
  public class IfsTests {
    /// <summary>
    /// With A1 = 5, the second condition picks "mid". No true condition gives #N/A. A condition
    /// left without a value gives #VALUE!, and so does a number used as the condition.
    /// </summary>
    [Theory]
    [InlineData("=_xlfn.IFS(A1>10,\"big\",A1>3,\"mid\",TRUE,\"small\")", "mid")]
    [InlineData("=_xlfn.IFS(A1>10,\"big\")", ValueError.NA)]
    [InlineData("=_xlfn.IFS(A1>10,\"big\",TRUE)", ValueError.Value)]
    [InlineData("=_xlfn.IFS(A1,\"big\")", ValueError.Value)]
    public void TheSitesIfsGivesTheValueOfTheFirstTrueCondition(string formula, object expected) {
      IWorkbookSet set = Factory.GetWorkbookSet(CultureInfo.InvariantCulture);
      // The function is added to the set before any formula is entered, so B1 can use it.
      set.Add(new Ifs(true));
      IWorksheet sheet = set.Workbooks.Add().Worksheets[0];
      sheet.Cells["A1"].Value = 5d;
      sheet.Cells["B1"].Formula = formula;

      Assert.Equal(expected, sheet.Cells["B1"].Value);
    }
  }
}
