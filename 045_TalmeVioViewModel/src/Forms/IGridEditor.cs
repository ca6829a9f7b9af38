using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Edits the grid assigned.
	/// </summary>
	public interface IGridEditor : TalmeVio.ViewModel.Forms.IForm
	{
		Grid Grid { get; set; }
	}

	/// <summary>
	/// The web-view (Vue) form of the grid editor.
	/// </summary>
	public interface IVueGridEditor : IGridEditor, IVueForm
	{
	}
}
