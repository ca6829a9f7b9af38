/*
 * Declares a form whose SetContext receives the RiskMap it works on.
 */
using TalmeVio.Model.Charting;

namespace TalmeVio.ViewModel.Forms
{
	public interface IRiskMapEditor : IForm
	{
		void SetContext(RiskMap map);
	}
}
