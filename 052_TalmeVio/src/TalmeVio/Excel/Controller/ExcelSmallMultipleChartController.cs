/*
 * Sets up a new cube-backed small multiple chart through the shared chart controller, then
 * initialises its report with the user's settings for Excel.
 */
using TalmeVio.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Data;
using TalmeVio.Model;
using SmallMultipleChart = TalmeVio.Excel.Model.SmallMultipleChart;

namespace TalmeVio.Excel.Controller
{
	public class ExcelSmallMultipleChartController
	{
		public static void SetupNewCubeChart(DataEngine dataEngine, Connection connection, SmallMultipleChart smc, UserSettings settings)
		{
			SmallMultipleChartController.SetupNewCubeChart(dataEngine, connection, smc);
			ExcelReportController.Init(smc.Report, settings);
		}
	}
}
