using Microsoft.Office.Interop.Excel;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Excel
{
	public class FormatConvertorTests
	{
		[Fact]
		public void AFontWithNoUnderlineReadsAsOff()
		{
			// Excel gives the underline of a uniform range as an XlUnderlineStyle number; "none" is not a mixed selection.
			Assert.Equal(CellFormat.DoFormatting.Off, FormatConvertor.ConvertFontFormatting((int)XlUnderlineStyle.xlUnderlineStyleNone));
		}
	}
}
