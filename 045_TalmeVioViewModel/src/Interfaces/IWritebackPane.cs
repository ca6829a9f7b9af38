using System;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;

namespace TalmeVio.ViewModel.Interfaces
{
    /// <summary>
    /// Task pane for writing data back to the source, driven by the workbook set.
    /// </summary>
    public interface IWritebackPane : ITaskPaneControl, IUserControl
    {
        void SetContext(WorkbookSet wbs);
        /// <summary>
        /// The active cell decides what the pane shows; fullRefresh asks for a complete rebuild
        /// rather than a partial one.
        /// </summary>
        void Refresh(Workbook book, Range activeCell, bool fullRefresh);
        /// <summary>
        /// A complete rebuild for the active cell, as the add-in asks for it.
        /// </summary>
        void Refresh(Workbook book, Range activeCell);
        event EventHandler<EventArgs> RefreshGrid;
        /// <summary>
        /// Carries the freestyle report whose data needs to be reloaded.
        /// </summary>
        event EventHandler<EventArgs<FreestyleReport>> RefreshFreestyle;
    }
}
