/*
 * Declares a form whose SetContext receives a SmallMultipleChart.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface ISmallMultipleManualLayout : IForm
	{
		void SetContext(SmallMultipleChart chart);
	}
}
