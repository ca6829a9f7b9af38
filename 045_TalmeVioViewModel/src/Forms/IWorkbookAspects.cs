namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Form that manages the workbook's aspects.
	/// </summary>
	public interface IWorkbookAspects : IForm
	{
	}
}
