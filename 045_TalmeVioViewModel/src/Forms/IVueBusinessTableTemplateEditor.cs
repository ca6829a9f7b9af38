namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the business table template editor.
	/// </summary>
	public interface IVueBusinessTableTemplateEditor : IBusinessTableTemplateEditor, IVueForm
	{
	}
}
