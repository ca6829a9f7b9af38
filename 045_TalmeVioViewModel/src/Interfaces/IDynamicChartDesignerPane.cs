namespace TalmeVio.ViewModel.Interfaces
{
	/// <summary>
	/// Task pane that designs a dynamic chart.
	/// </summary>
	public interface IDynamicChartDesignerPane : ISmallMultipleTaskPaneCommon
	{
	}
}
