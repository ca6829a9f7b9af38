namespace TalmeVio.ViewModel.Interfaces
{
	/// <summary>
	/// The dashboard task pane of the new (non web-view) user interface.
	/// </summary>
	public interface INewDashboardManager : IDashboardManager
	{
	}
}
