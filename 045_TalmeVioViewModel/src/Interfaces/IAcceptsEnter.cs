/*
 * Declares a single callback, OnEnterPressed, for controls that handle the Enter key.
 */
namespace TalmeVio.ViewModel.Interfaces
{
	public interface IAcceptsEnter
	{
		void OnEnterPressed();
	}
}
