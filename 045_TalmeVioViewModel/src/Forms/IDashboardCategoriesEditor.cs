/*
 * Declares a form that receives a synced collection pairing DashboardCategory models with
 * DashboardCategoryViewModel items.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IDashboardCategoriesEditor : TalmeVio.ViewModel.Forms.IForm
	{
		void SetCategories(SyncedSerialisableObservableCollection<DashboardCategory, DashboardCategoryViewModel> categories);
	}
}
