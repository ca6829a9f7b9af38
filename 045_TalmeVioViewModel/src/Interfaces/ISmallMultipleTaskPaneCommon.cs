/*
 * Declares the small multiple task pane base, which is set up with a workbook set, book,
 * controller and force flag, is told of object selection and updates, and raises update and redraw
 * requests.
 */
using System;

using TalmeVio.Model;
using TalmeVio.Controller;


namespace TalmeVio.ViewModel.Interfaces
{
	public interface ISmallMultipleTaskPaneCommon : ITaskPaneControl
	{
		bool IgnoreUpdateRequest { get; set; }

		event EventHandler UpdateRequested;
		event EventHandler<System.ComponentModel.PropertyChangedEventArgs> RedrawRequested;

        void SetContext(WorkbookSet wbs, Workbook book, SmallMultipleChartController controller, bool forceUpdate);
		void ObjectSelected(object changed);
		void ObjectUpdated(object changed);
	}
}
