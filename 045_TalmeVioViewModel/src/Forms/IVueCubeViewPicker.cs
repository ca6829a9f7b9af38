namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the cube view picker.
	/// </summary>
	public interface IVueCubeViewPicker : ICubeViewPicker, IVueForm
	{
	}
}
