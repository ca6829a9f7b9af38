/*
 * Declares a form that works on the DashboardTitleViewModel set on its read-write property.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IDashboardTitleEditor : TalmeVio.ViewModel.Forms.IForm
	{
		DashboardTitleViewModel DashboardTitleViewModel { get; set; }
	}
}
