namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the execute-script picker.
	/// </summary>
	public interface IVueExecuteScriptPicker : IExecuteScriptPicker, IVueForm
	{
	}
}
