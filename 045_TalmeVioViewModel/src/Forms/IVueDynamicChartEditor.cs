namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the dynamic chart editor.
	/// </summary>
	public interface IVueDynamicChartEditor : IDynamicChartEditor, IVueForm
	{
	}
}
