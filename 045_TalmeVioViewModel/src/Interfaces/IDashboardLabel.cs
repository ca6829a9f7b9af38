/*
 * Declares a user control that exposes a DashboardLabel and an ExcelReferenceChanged notification.
 */
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IDashboardLabel : IUserControl
	{
		DashboardLabel Label { get; }
		void ExcelReferenceChanged();
	}
}
