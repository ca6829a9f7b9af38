namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the tabular report designer.
	/// </summary>
	public interface IVueTabularReportDesigner : ITabularReportDesigner, IVueForm
	{
	}
}
