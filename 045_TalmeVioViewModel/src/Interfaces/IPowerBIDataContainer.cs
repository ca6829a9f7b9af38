/*
 * Declares the Power BI container base: untyped SetObjects, an access token, refresh, filter
 * application, a dashboard-item flag and a DisplayObject.
 */
using TalmeVio.ViewModel.PowerBI;
using TalmeVio.Model.PowerBI;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces;

public interface IPowerBIDataContainer : IUserControl, IGuidObject
{
	void SetObjects(object workbook, object worksheet, object dispObj);
	
	string AccessToken { get; set; }

	void RefreshPowerBIObject();

	void ApplyFilters();
	bool IsDashboardItem { get; set; }

	DisplayObject DisplayObject { get; }
}
