namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the cell history.
	/// </summary>
	public interface IVueCellHistory : ICellHistory, IVueForm
	{
	}
}
