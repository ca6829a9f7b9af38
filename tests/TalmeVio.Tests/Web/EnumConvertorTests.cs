using TalmeVio.Web.Mvc.Model;
using Xunit;
using BorderStyles = TalmeVio.Model.Borders.BorderStyles;

namespace TalmeVio.Tests.Web {
  public class EnumConvertorTests {
    [Fact]
    public void ASolidBorderIsReadAsSolidAndWrittenBackSolid() {
      // A continuous (ordinary solid) workbook border reads as Solid and writes back as Continuous.
      BorderStyles read = EnumConvertor.Convert(SpreadsheetGear.LineStyle.Continuous);

      Assert.Equal(BorderStyles.Solid, read);
      Assert.Equal(SpreadsheetGear.LineStyle.Continuous, EnumConvertor.Convert(read));
    }
  }
}
