using System;
using System.Globalization;
using TalmeVio.Data;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class DataTypeConversionTests {
    [Fact]
    public void ACompactYearMonthDayIsReadByTheGivenFormat() {
      Assert.Equal(new DateTime(2024, 3, 5), DataTypeConversion.DateTimeNullFromString(CultureInfo.InvariantCulture, "20240305", "yyyyMMdd"));
    }
  }
}
