/*
 * Declares chart events for clicks, changes, object selection and object change with object
 * payloads, task pane show and clear, copying and control-type changes.
 */
using System;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface ISmallMultipleChartEvents
	{
		event EventHandler ChartClicked;
		event EventHandler ChartChanged;
		event EventHandler<TalmeVio.EventArgs<object>> ChartObjectSelected;
		event EventHandler<TalmeVio.EventArgs<object>> ChartObjectChanged;
		event EventHandler ShowTaskPane;
		event EventHandler ClearTaskPane;
        event EventHandler ChartCopy;
        event EventHandler ChartControlTypeChanged;
    }
}
