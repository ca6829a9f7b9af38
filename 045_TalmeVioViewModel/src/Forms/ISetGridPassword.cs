/*
 * Declares a form that exposes a read-only Password string.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface ISetGridPassword : IForm
	{
		string Password { get; }
	}
}
