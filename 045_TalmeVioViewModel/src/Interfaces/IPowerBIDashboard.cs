/*
 * Declares a Power BI data container that gets and sets a Dashboard.
 */
using TalmeVio.Model.PowerBI;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces;

public interface IPowerBIDashboard : IPowerBIDataContainer
{
	TalmeVio.Model.PowerBI.Dashboard Dashboard { get; set; }
}
