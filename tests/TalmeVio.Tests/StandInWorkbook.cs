using System.Globalization;
using Serilog;
using TalmeVio.Data;
using ExcelApplication = Microsoft.Office.Interop.Excel.ApplicationClass;

namespace TalmeVio.Tests
{
	/// <summary>The add-in's workbook over a book of the stand-in Excel, as the add-in wraps one; the logger is registered
	/// with the service provider, where the views take it from.</summary>
	internal static class StandInWorkbook
	{
		internal static TalmeVio.Excel.Model.Workbook Create(out DataEngine de)
		{
			var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
			ServiceProvider.RegisterSingleton(logger);
			de = new DataEngine(CultureInfo.InvariantCulture, logger);
			return new TalmeVio.Excel.Model.Workbook(new ExcelApplication().Workbooks.Add(), de, CultureInfo.InvariantCulture, 1033, null);
		}
	}
}
