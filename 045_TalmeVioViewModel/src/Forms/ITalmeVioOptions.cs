namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Form that edits the application's options.
	/// </summary>
	public interface ITalmeVioOptions : IForm
	{
	}
}
