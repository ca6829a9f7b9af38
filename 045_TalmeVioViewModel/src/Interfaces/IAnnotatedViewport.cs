/*
 * Declares a data container that holds an AnnotatedViewport, with a Refresh that takes an
 * auto-create-slide flag and a StartEdit method.
 */
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IAnnotatedViewport : IDataContainer
	{
		AnnotatedViewport Viewport { get; set; }
		void Refresh(bool autoCreateSlide);
		void StartEdit();
	}
}
