/*
 * Declares a data container whose SetContext takes a table data-entry controller, column options,
 * a cell and a slicer view model.
 */
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IDataEntryControl : IDataContainer
	{
		void SetContext(TableDataEntryController ctrl, TableDataEntryColumnOptions settings, Range cell, DimensionSlicerViewModel slicerVM);
	}
}
