/*
 * Declares a task pane that receives its DashboardViewModel through SetViewModel.
 */
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Interfaces;

public interface IDashboardManager : ITaskPaneControl
{
	void SetViewModel(DashboardViewModel vm);
}
