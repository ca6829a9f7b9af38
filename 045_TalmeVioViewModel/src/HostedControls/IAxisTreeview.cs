/*
 * Declares a hosted tree control that SetOlapContext sets up with a data engine, connection, axis
 * and user settings, with drag and drop flags, visible measure groups, a report, tree updates and
 * selection clearing.
 */
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.HostedControls;

public interface IAxisTreeview : IHostedControl
{
	void SetOlapContext(DataEngine dataEngine, Connection connection, Data.ReportDefinition.Axis axis, IUserSettings settings);
	void SetVisibleMeasureGroups(string[] visibleMeasureGroups);
	bool AllowDrag { get; set; }
	bool AllowDrop { get; set; }
	Data.ReportDefinition.Report Report { get; set; }
    void UpdateTreeView();
	void ClearSelection();
}
