/*
 * Action kinds for dashboard title buttons; Zoom is the only dashboard action.
 */
namespace TalmeVio.Model
{
	public enum DashboardTitleButtonAction
    {
        None,
        LinkTo,
        DashboardAction,
        ItemAction
    }

	public enum DashboardTitleButtonDashboardAction
    {
        Zoom
    }
}
