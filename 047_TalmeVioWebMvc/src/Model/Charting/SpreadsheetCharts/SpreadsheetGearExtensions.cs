/*
 * Copies one SpreadsheetGear chart series' settings onto another: chart type, the fill and line
 * colours, line dash style and weight, marker style, size and colours, and axis group.
 */
using SpreadsheetGear.Charts;

namespace TalmeVio.Web.Mvc.Model.Charting.SpreadsheetCharts
{
	static class SpreadsheetGearExtensions
	{
		internal static void CopySettingsFrom(this ISeries To, ISeries From)
		{
			To.ChartType = From.ChartType;

			To.Format.Fill.ForeColor.RGB = From.Format.Fill.ForeColor.RGB;
			To.Format.Fill.BackColor.RGB = From.Format.Fill.BackColor.RGB;

			To.Format.Line.BackColor.RGB = From.Format.Line.BackColor.RGB;
			To.Format.Line.ForeColor.RGB = From.Format.Line.ForeColor.RGB;
			To.Format.Line.DashStyle = From.Format.Line.DashStyle;
			To.Format.Line.Weight = From.Format.Line.Weight;
			To.MarkerStyle = From.MarkerStyle;
			To.MarkerSize = From.MarkerSize;
			To.MarkerBackgroundColor = From.MarkerBackgroundColor;
			To.MarkerForegroundColor = From.MarkerForegroundColor;

			// Properties not listed here, such as the target's values or name, are left as they
			// were.
			To.AxisGroup = From.AxisGroup;
		}
	}
}
