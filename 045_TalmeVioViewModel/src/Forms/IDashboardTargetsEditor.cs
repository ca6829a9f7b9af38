/*
 * Declares a form that receives a synced collection pairing DashboardTarget models with
 * DashboardTargetViewModel items.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IDashboardTargetsEditor : TalmeVio.ViewModel.Forms.IForm
	{
		void SetTargets(SyncedSerialisableObservableCollection<DashboardTarget, DashboardTargetViewModel> categories);
	}
}
