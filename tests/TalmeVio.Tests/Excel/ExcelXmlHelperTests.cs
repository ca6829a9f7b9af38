using System.IO;
using TalmeVio.Excel.Publication;
using Xunit;

namespace TalmeVio.Tests.Excel
{
	public class ExcelXmlHelperTests
	{
		[Fact]
		public void AnEmptyDataCellLeavesTheTextAfterItOut()
		{
			// Cell text is dropped, and Data text becomes its length; a self-closing Data holds none.
			var input = Path.GetTempFileName();
			var output = Path.GetTempFileName();
			try
			{
				File.WriteAllText(input, "<Row><Data/><Cell>abc</Cell><Data ss:Type=\"String\"/><Cell>de</Cell><Data>xyz</Data></Row>");
				new ExcelXmlHelper().ConvertExcelXml(input, output);
				Assert.Equal("<Row><Data/><Cell></Cell><Data ss:Type=\"String\"/><Cell></Cell><Data>3</Data></Row>", File.ReadAllText(output));
			}
			finally
			{
				File.Delete(input);
				File.Delete(output);
			}
		}
	}
}
