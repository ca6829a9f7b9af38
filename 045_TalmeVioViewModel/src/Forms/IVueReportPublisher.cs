namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the report publisher.
	/// </summary>
	public interface IVueReportPublisher : IReportPublisher, IVueForm
	{
	}
}
