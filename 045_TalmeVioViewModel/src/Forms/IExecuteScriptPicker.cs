/*
 * Declares a form that returns a chosen connection and script name, with a settable
 * ShowExecuteButton flag.
 */
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Forms
{
	public interface IExecuteScriptPicker : TalmeVio.ViewModel.Forms.IForm
	{
		Connection SelectedConnection { get; }

		string SelectedScriptName { get; }

		bool ShowExecuteButton { get; set; }
	}
}
