/*
 * Declares a data container that gets and sets a DimensionSlicerList.
 */
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IDimensionSlicerList : IDataContainer
	{
		DimensionSlicerList SlicerList { get; set; }
	}
}
