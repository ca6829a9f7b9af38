using System;

using TalmeVio.Model;
using TalmeVio.Model.Charting;

namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Read DataPosition, SampleData, ChartDef and chart type after the choice.
	/// </summary>
	public interface IExcelBusinessChartSamplePicker : IForm
	{
		Range DataPosition { get; set; }

		/// <summary>
		/// A two dimensional sample data set for the chart.
		/// </summary>
		object[,] SampleData { get; }

		BusinessChart.ChartDefs ChartDef { get; }

		SeriesChartType SeriesChartType { get; }
	}
}
