/*
 * Declares a form initialised either from a SmallMultipleChart or from a chart template with
 * categories and customised tuples.
 */
using TalmeVio.Model;
using TalmeVio.Model.Charting;

namespace TalmeVio.ViewModel.Forms
{
	public interface ISemanticAxisEditor : IForm
	{
		void Init(SmallMultipleChart smc);
		void Init(ChartTemplate template, string[] categories, SmallMultipleChart.CustomisedTupleCollection customTuples);
	}
}
