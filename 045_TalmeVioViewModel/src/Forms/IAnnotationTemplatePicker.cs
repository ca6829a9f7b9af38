/*
 * Declares a form with a viewport, an IsAuto flag and a Range selection, each of which can be both
 * read and written.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IAnnotationTemplatePicker : TalmeVio.ViewModel.Forms.IForm
	{
		AnnotatedViewport Viewport { get; set; }

		bool IsAuto { get; set; }

		TalmeVio.Model.Range Selection { get; set; }
	}
}
