/*
 * Declares a form that is set up with an AnnotatedViewport and exposes its state as an
 * AnnotatedPublisherViewModel.
 */
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels.Viewports;

namespace TalmeVio.ViewModel.Forms
{
	public interface IAnnotatedViewportPublisher : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(AnnotatedViewport viewport);

		AnnotatedPublisherViewModel ViewModel { get; }
	}
}
