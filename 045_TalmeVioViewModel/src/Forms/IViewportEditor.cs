/*
 * Declares a form that gets and sets a Viewport model.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IViewportEditor : IForm
	{
		Model.Viewport Viewport { get; set; }
	}
}
