namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the cube picker.
	/// </summary>
	public interface IVueCubePicker : ICubePicker, IVueForm
	{
	}
}
