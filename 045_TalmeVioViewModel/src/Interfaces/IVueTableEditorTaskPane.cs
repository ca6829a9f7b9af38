/*
 * Contract for a task pane control that takes a workbook set, workbook and table as context and
 * raises update requests.
 */
using System;

namespace TalmeVio.ViewModel.Interfaces
{
    public interface IVueTableEditorTaskPane : ITaskPaneControl, IUserControl
    {
        void SetContext(Model.WorkbookSet workbookSet, Model.Workbook workbook, Model.Table tbl);

        bool IgnoreUpdateRequest { get; set; }

        event EventHandler UpdateRequested;
    }
}
