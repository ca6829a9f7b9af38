namespace TalmeVio.ViewModel.Interfaces
{
	/// <summary>
	/// The web-view (Vue) comment frame control.
	/// </summary>
	public interface IVueCommentFrame : ICommentFrame
	{
	}
}
