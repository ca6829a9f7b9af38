namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the lookup inserter.
	/// </summary>
	public interface IVueInsertLookup : IInsertLookup, IVueForm
	{
	}
}
