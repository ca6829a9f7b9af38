/*
 * Extends the axis tree view with multi-select and measure-group selector visibility flags.
 */
namespace TalmeVio.ViewModel.HostedControls;

public interface IAxisTreeviewWithFilter : IAxisTreeview
{
	bool MultiSelect { get; set; }
	bool ShowMeasureGroupSelector { get; set; }
	bool MinimiseMeasureGroupSelector { get; set; }
}
