/*
 * Extends the small multiple task pane with formatting and design-element selection events, a way
 * to set a design element, and layout updates.
 */
using System;
using TalmeVio.Model.Charting;

namespace TalmeVio.ViewModel.Interfaces;

public interface IDynamicChartTaskPane : ISmallMultipleTaskPaneCommon
{
	event EventHandler FormattingPropertyChanged;
	event EventHandler<TalmeVio.EventArgs<ChartDesignElements>> DesignElementSelectionChanged;
	void SetChartDesignElement(ChartDesignElements designElement);
	void UpdateChartLayout();
}
