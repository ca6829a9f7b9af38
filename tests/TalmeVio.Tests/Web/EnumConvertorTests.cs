using TalmeVio.Web.Mvc.Model;
using Xunit;
using BorderStyles = TalmeVio.Model.Borders.BorderStyles;

namespace TalmeVio.Tests.Web {
  public class EnumConvertorTests {
    [Fact]
    public void ASolidBorderIsReadAsSolidAndWrittenBackSolid() {
      // a continuous (ordinary solid) workbook border was read as Dashed and written back as Dash.
      BorderStyles read = EnumConvertor.Convert(SpreadsheetGear.LineStyle.Continuous);

      Assert.Equal(BorderStyles.Solid, read);
      Assert.Equal(SpreadsheetGear.LineStyle.Continuous, EnumConvertor.Convert(read));
    }
  }
}
