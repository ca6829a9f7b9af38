namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Form that adds an item to a list.
	/// </summary>
	public interface IDorriliaAddListItem : IForm
	{
	}
}
