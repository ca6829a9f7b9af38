namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the execute-script progress.
	/// </summary>
	public interface IVueExecuteScriptProgress : IExecuteScriptProgress, IVueForm
	{
	}
}
