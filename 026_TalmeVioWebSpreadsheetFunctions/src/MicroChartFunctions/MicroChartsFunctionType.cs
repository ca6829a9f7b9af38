/*
 * Enums naming where a microchart function comes from and which chart kind it draws, with None as
 * zero.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
	public enum MicroChartsFunctionSource
	{
		Microcharts,
		ExcelSparkline
	}

	public enum MicroChartsFunctionType
	{
		None = 0,
		WinLose,
		Columns,
		Bar,
		Bulletgraph,
		Line,
		Icon,
		Axis,
		Pie,
		Box,
		Dot, 
		Lolliplot,
		Heatmap,
		CompareChart,
		Waterfall,
		BarCode128,
		ShellMicroChart
	}
}
