/*
 * Declares a form that is set up with a connection and exposes a view name and a LinkToView flag,
 * both settable.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface ICubeViewPicker : TalmeVio.ViewModel.Forms.IForm
	{
		void SetOlapContext(TalmeVio.Data.Connection Conn);

		string SelectedView { get; set; }

		bool LinkToView { get; set; }
	}
}
