using System.Globalization;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using SpreadsheetGear;
using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Web {
  public class WebConditionalFormatTests {
    // The stand-in SpreadsheetGear keeps no format conditions, so the rule is one that only has a font (a real cell's font).
    class FontOnlyCondition : RealProxy {
      readonly IFont _font;
      public FontOnlyCondition(IFont font) : base(typeof(IFormatCondition)) { _font = font; }
      public override IMessage Invoke(IMessage msg) {
        var call = (IMethodCallMessage)msg;
        return call.MethodName == "get_Font"
          ? new ReturnMessage(_font, null, 0, call.LogicalCallContext, call)
          : new ReturnMessage(new System.NotSupportedException(call.MethodName), call);
      }
    }

    [Fact]
    public void SettingUnderlineOffOnAnUnderliningRuleClearsIt() {
      // Off clears the underline, so the rule stops underlining and reads Off.
      IFont font = Factory.GetWorkbookSet(CultureInfo.InvariantCulture).Workbooks.Add().Worksheets[0].Cells["A1"].Font;
      font.Underline = UnderlineStyle.Single;
      var rule = new TalmeVio.Web.Mvc.Model.ConditionalFormat(null, (IFormatCondition)new FontOnlyCondition(font).GetTransparentProxy());

      rule.Underline = CellFormat.DoFormatting.Off;

      Assert.Equal(UnderlineStyle.None, font.Underline);
      Assert.Equal(CellFormat.DoFormatting.Off, rule.Underline);
    }
  }
}
