/*
 * Declares a form with a readable and writable label view model and a write-only IWysiwygLabel.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IDashboardLabelEditor : TalmeVio.ViewModel.Forms.IForm
	{
		DashboardLabelViewModel DashboardLabelViewModel { get; set; }

		IWysiwygLabel Label { set; }
	}
}
