/*
 * Declares a prompt initialised with a connection, whose outcome is reported as a
 * WaitOrDisableResult in Result.
 */
using TalmeVio.Data;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Forms
{
	public interface IWaitOrDisablePrompt : IForm
	{
		void Initialise(IConnection connection);
		WaitOrDisablePromptViewModel.WaitOrDisableResult Result { get; }
    }
}
