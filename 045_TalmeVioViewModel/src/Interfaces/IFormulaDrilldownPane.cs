/*
 * Declares a task pane given a FormulaDrilldownResult, which raises an event to request its
 * export.
 */
using System;
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Interfaces
{
    public interface IFormulaDrilldownPane : ITaskPaneControl
    {
        void SetContext(FormulaDrilldownResult formulaDrilldown);

        event EventHandler<EventArgs> ExportFormulaDrilldownRequested;
    }
}
