/*
 * Declares drag callbacks: StartDrag receives the dragged item, and Dropped receives that item and
 * the one it was dropped on.
 */
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IDraggableList
	{
		void StartDrag(ViewModelBase dragging);
		void Dropped(ViewModelBase dragging, ViewModelBase droppedon);
	}
}
