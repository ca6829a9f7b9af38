/*
 * Declares a picker that holds an access token and a selected dashboard view model, with a
 * SetDashboard method that takes a model Dashboard.
 */
using TalmeVio.Model.PowerBI;
using TalmeVio.ViewModel.PowerBI;

namespace TalmeVio.ViewModel.Forms.PowerBI;

public interface IDashboardPicker : IForm
{
	string AccessToken { get; set; }

	TalmeVio.ViewModel.PowerBI.DashboardViewModel SelectedDashboard { get; set; }

	void SetDashboard(Dashboard dashboard);
}
