/*
 * Declares a task pane bound to a Grid, with an UpdateRequested event and an IgnoreUpdateRequest
 * flag.
 */
using System;
using TalmeVio.Model;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IGridTaskPane : ITaskPaneControl
	{
		bool IgnoreUpdateRequest { get; set; }
		void SetContext(Grid grid);

		event EventHandler UpdateRequested;
	}
}
