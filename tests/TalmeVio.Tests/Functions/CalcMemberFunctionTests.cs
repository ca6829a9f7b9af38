/*
 * Checks how CalcSumYtd turns a time hierarchy and a measure caption into a UI caption and an MDX
 * calculated member. A DataEngine subclass answers only the measures hierarchy's unique name.
 */
using System.Globalization;
using Serilog;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions;
using Xunit;

namespace TalmeVio.Tests.Functions {
  public class CalcMemberFunctionTests {
    // The cube's measures hierarchy, as the cube metadata gives it.
    private class CubeEngine : DataEngine {
      public CubeEngine() : base(CultureInfo.InvariantCulture, new TalmeVioLogger(new LoggerConfiguration().CreateLogger())) { }
      /// <summary>
      /// Every other cube property gives null; only the measures hierarchy name is needed here.
      /// </summary>
      public override string GetCubeProp(Connection conn, string prop) => prop == "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" ? "[Measures]" : null;
    }

    [Fact]
    public void AYearToDateSumBecomesAQuotedCalculatedMeasureOnTheTimeHierarchy() {
      var ytd = new CalcSumYtd("Date.Calendar", "Ann's Sales") { MemberCaption = "Calc 1" };
      var conn = new Connection(ConnectionType.AnalysisServices, "127.0.0.1", "Sales", "Budget");

      Assert.Equal("SUMYTD:[Date].[Calendar],[Ann's Sales]", ytd.UiCaption);
      // The dotted hierarchy becomes bracketed parts, and the apostrophe in the measure name is
      // doubled because the whole definition sits inside single quotes.
      Assert.Equal("member [Measures].[Calc 1] as 'Sum( Ytd( [Date].[Calendar].CurrentMember ), [Measures].[Ann''s Sales] )'",
        ytd.ResolveWithMemberDefinition(new CubeEngine(), conn));
    }
  }
}
