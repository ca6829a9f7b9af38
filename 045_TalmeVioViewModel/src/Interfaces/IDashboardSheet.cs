/*
 * Declares a dashboard data container with design mode, zoom, redraw and an Insert for GUID
 * objects, which can be flagged as coming from an import.
 */
using System.Windows.Controls;
using TalmeVio.Model;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.Interfaces;

public interface IDashboardSheet : IDataContainer
{
	bool DesignMode { get; set; }
	DashboardViewModel ViewModel { get; }
	Model.Dashboard Dashboard { get; set; }
	
	void Zoom();

	void Insert(IGuidObject item, bool fromImport = false);

	void RedrawDashboard();
}
