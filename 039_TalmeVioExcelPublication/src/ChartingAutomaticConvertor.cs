using MSExcel = Microsoft.Office.Interop.Excel;
using MSOffice = Microsoft.Office.Core;
using Microsoft.VisualBasic;

namespace TalmeVio.Excel.Publication
{
	/// <summary>
	/// Empty class; it holds no state or behaviour of its own.
	/// </summary>
	public class ChartingAutomaticConvertor
	{
		// XlAxisType
		private const int xlCategory = 1;
		private const int xlValue = 2;

		/// <summary>
		/// Fixes each chart's automatic value-axis scales at the values Excel has worked out, so the published charts
		/// keep the scales the author saw.
		/// </summary>
		public void DeAutomaticCharts(MSExcel.Workbook wb)
		{
			foreach (MSExcel.Worksheet ws in wb.Worksheets)
			{
				dynamic chartObjects = ws.ChartObjects(System.Reflection.Missing.Value);
				int count = (int)chartObjects.Count;
				for (int i = 1; i <= count; i++)
				{
					dynamic chart = ((dynamic)ws.ChartObjects(i)).Chart;
					foreach (int axisType in new[] { xlValue, xlCategory })
					{
						try
						{
							dynamic axis = chart.Axes(axisType);
							// setting a scale to its own value turns its automatic flag off
							if ((bool)axis.MinimumScaleIsAuto) axis.MinimumScale = axis.MinimumScale;
							if ((bool)axis.MaximumScaleIsAuto) axis.MaximumScale = axis.MaximumScale;
							if ((bool)axis.MajorUnitIsAuto) axis.MajorUnit = axis.MajorUnit;
							if ((bool)axis.MinorUnitIsAuto) axis.MinorUnit = axis.MinorUnit;
						}
						catch
						{
							// pie charts have no axes; category axes of text categories have no scale
						}
					}
				}
			}
		}
	}
}
