namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form that lists and manages schedules.
	/// </summary>
	public interface IVueScheduleOverview : IManageSchedules, IVueForm
	{
	}
}
