/*
 * Declares a form that is given a write-only list view model and is set up from a
 * DimensionSlicerList.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IDimensionSlicerListEditor : TalmeVio.ViewModel.Forms.IForm
	{
		DimensionSlicerListViewModel DimensionSlicerListViewModel { set; }

		void SetContext(DimensionSlicerList list);
	}
}
