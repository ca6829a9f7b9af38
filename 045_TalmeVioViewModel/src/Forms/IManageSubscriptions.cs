namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Form that manages the user's subscriptions.
	/// </summary>
	public interface IManageSubscriptions : IForm
	{
	}
}
