namespace TalmeVio.ViewModel.Interfaces
{
	/// <summary>
	/// Marks a view control of the add-in, so that dependency injection registers it by its interfaces.
	/// </summary>
	public interface IUserControl
	{
	}
}
