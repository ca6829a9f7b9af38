/*
 * Task pane control contract that takes one table as context and raises update requests.
 */
using System;

namespace TalmeVio.ViewModel.Interfaces
{
    public interface IVueTableTemplateTaskpane: ITaskPaneControl, IUserControl
    {
        void SetContext(Model.Table table);

        event EventHandler UpdateRequested;

    }
}
