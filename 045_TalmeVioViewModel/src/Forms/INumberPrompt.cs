/*
 * Declares a prompt form that holds a number and a text, both settable.
 */
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface INumberPrompt : TalmeVio.ViewModel.Forms.IForm
	{
		double Number { get; set; }
		string Text { get; set; }
	}
}
