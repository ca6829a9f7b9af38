/*
 * Declares a form whose only member beyond IForm is a parameterless SetContext.
 */
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface ICredits : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext();
	}
}
