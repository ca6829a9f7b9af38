namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the connection manager.
	/// </summary>
	public interface IVueConnectionManager : IConnectionManager, IVueForm
	{
	}
}
