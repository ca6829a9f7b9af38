/*
 * Declares a task pane given a SmallMultipleChart, which raises FormattingPropertyChanged.
 */
using System;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Interfaces;

public interface ISmallMultipleFormattingPane : ITaskPaneControl
{
	event EventHandler FormattingPropertyChanged;
	void SetChart(SmallMultipleChart chart);
}
