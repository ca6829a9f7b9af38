/*
 * Declares the form base whose ViewModel is a SerialisableObjectViewModelBase; three query editor
 * forms in this folder extend it.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface ISerialisableObjectForm : IForm
	{
		SerialisableObjectViewModelBase ViewModel { get; }
	}
}
