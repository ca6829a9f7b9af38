/*
 * Declares a hosted dimension control that accepts Enter and is initialised with a workbook,
 * connection, dimension, base report and visible measure groups, and that exposes display flags
 * and an excluded slicer.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.ViewModel.HostedControls;

public interface IDimension : IHostedControl, IAcceptsEnter
{
	/// <summary>
	/// The caller may omit repContext, in which case it is null.
	/// </summary>
	void InitDimension(Workbook oWorkbook, Connection oConn, Dimension oDim, Report oBaseReport, string[] visibleMeasureGroups, ReportContext repContext = null);
	void UpdateProperties();
	void SetVisibleMeasureGroups(string[] visibleMeasureGroups);
	void Clear();
	bool GroupPropertiesByName { get; set; }
    bool ShowDisplayTab { get; set; }
    bool AllowKpiCharts { get; set; }
    bool AllowMicroCharts { get; set; }
    bool ShowMeasureNumberFormatting { get; set; }
    DimensionSlicer ExcludedSlicer { get; set; }
}
