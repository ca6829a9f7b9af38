namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Form that manages the user's favourite reports.
	/// </summary>
	public interface IManageFavourites : IForm
	{
	}
}
