namespace TalmeVio.ViewModel.Interfaces
{
	/// <summary>
	/// The workbook slicers task pane: the slicers that apply to the whole workbook, refreshed with the active book.
	/// </summary>
	public interface IWorkbookSlicers : ITaskPaneControl
	{
	}
}
