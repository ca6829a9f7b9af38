/*
 * Declares a form that works on the AnnotatedViewport assigned to its read-write Viewport
 * property.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IAnnotatedViewportEditor : TalmeVio.ViewModel.Forms.IForm
	{
		AnnotatedViewport Viewport { get; set; }
	}
}
