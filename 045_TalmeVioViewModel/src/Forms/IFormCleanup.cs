/*
 * Declares a single CleanUpForm method, kept apart from IForm.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface IFormCleanup
	{
		void CleanUpForm();
	}
}
