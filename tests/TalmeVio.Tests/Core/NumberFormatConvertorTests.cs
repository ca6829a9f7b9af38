using System.Globalization;
using Xunit;

namespace TalmeVio.Tests.Core {
  public class NumberFormatConvertorTests {
    /// <summary>
    /// Pattern 1 puts the symbol straight after the number (n$), and pattern 3 puts a space between
    /// them, escaped for Excel (n $).
    /// </summary>
    [Theory]
    [InlineData("Currency", 1, "#,##0.00$")]
    [InlineData("Currency", 3, "#,##0.00\\ $")]
    [InlineData("Percent", 0, "0.00%")]
    [InlineData("Kg0.00", 0, "\"Kg\"0.00")]
    [InlineData("0.0m", 0, "0.0\"m\"")]
    [InlineData("abc", 0, "\"abc\"")]
    [InlineData("#,##0", 0, "#,##0")]
    public void ACubeFormatStringBecomesTheExcelFormatThatShowsTheSame(string olapFormat, int currencyPattern, string excelFormat) {
      // InvariantCulture is read-only, so a clone is needed before CurrencyPositivePattern can be
      // set.
      var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
      culture.NumberFormat.CurrencyPositivePattern = currencyPattern;

      Assert.Equal(excelFormat, NumberFormatConvertor.ConvertOlapFormatStringToExcel(olapFormat, culture));
    }
  }
}
