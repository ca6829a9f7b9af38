namespace TalmeVio.ViewModel.Interfaces
{
	/// <summary>
	/// The web-view (Vue) dashboard task pane.
	/// </summary>
	public interface IVueDashboardManager : IDashboardManager
	{
	}
}
