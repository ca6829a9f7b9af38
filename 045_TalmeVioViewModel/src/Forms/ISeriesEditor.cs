/*
 * Declares a series editor that InitForm sets up with a workbook set, workbook, chart and
 * customised tuple, and that exposes the chosen series template and apply-to scope.
 */
using TalmeVio.Model;
using TalmeVio.Model.Charting;

namespace TalmeVio.ViewModel.Forms
{
	public interface ISeriesEditor : IForm
	{
		SmallMultipleChart.CustomisedTuple.Types CustomisedTupleType { get; set; }
		/// <summary>
		/// The optional chartType defaults to null when the caller omits it.
		/// </summary>
		void InitForm(WorkbookSet wbs, Workbook wb, SmallMultipleChart smc, SmallMultipleChart.CustomisedTuple ct, SeriesChartType? chartType = null);

		CustomSeriesTemplate SeriesTemplate { get; }
		SmallMultipleChart.CustomisedTuple.ApplyToTypes ApplyTo { get; }
	}
}
