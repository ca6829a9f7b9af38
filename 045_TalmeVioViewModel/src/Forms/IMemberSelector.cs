/*
 * Declares a form with a settable connection and hierarchy name.
 */
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Forms
{
	public interface IMemberSelector : TalmeVio.ViewModel.Forms.IForm
	{
		Connection Connection { get; set; }
		string Hierarchy { get; set; }
	}
}
