/*
 * Declares a form that gets and sets the Connection it works with.
 */
using TalmeVio.Data;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel.Forms
{
	public interface IValidateConnection : IForm
	{
		Connection Connection { get; set; }
	}
}
