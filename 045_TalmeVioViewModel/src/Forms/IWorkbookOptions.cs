namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Form that edits the workbook's options.
	/// </summary>
	public interface IWorkbookOptions : IForm
	{
	}
}
