namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// The web-view (Vue) form of the breakout form.
	/// </summary>
	public interface IVueBreakoutForm : IBreakoutForm, IVueForm
	{
	}
}
