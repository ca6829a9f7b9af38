namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the slicer member selector.
	/// </summary>
	public interface IVueSlicerMemberSelector : ISlicerMemberSelector, IVueForm
	{
	}
}
