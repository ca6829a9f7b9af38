using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
    /// <summary>
    /// Thin wrapper around the base serialiser, adding Excel specifics.
    /// </summary>
    public class FreestyleReportSerialiser : View.FreestyleReportSerialiser
    {
        protected Model.WorkbookSet _wbs;

        /// <summary>
        /// The Excel workbook, returning the type we want
        /// </summary>
        protected Model.Workbook ExcelWorkbook => (Model.Workbook)_book;

        /// <summary>
        /// Access through to the Excel application.
        /// </summary>
        protected Microsoft.Office.Interop.Excel.Application ExcelApp => _wbs.Application;

        /// <summary>
        /// Create the view serialiser and save references done the tree
        /// </summary>
        public FreestyleReportSerialiser(Model.WorkbookSet wbs) : base(wbs.DataEngine)
        {
            _wbs = wbs;
        }

        /// <summary>
        /// Serialise the report onto the worksheet and save the relevant model information.
        /// </summary>
        public override void Serialise(TalmeVio.Model.Range cell, TalmeVio.Model.Range selection = null, Connection conn = null)
        {
            // The finally clears the refreshing flag even when serialisation throws, so a failed
            // refresh never leaves this report marked as refreshing.
            try
            {
                // Screen updates stay hidden and queries stay cancellable only while the base
                // serialiser writes; both are disposed before the report change is recorded.
                using (new ExcelHideUpdate(ExcelApp))
                using (TalmeVio.ViewModel.Forms.FormExtensions.ShowQueryCanceller(_wbs.DataEngine))
                    base.Serialise(cell, selection, conn);

                // Only non-static reports record a report change, and only after writing has
                // finished without an exception.
                if (!IsStatic)
                    Controller.AddReportChange();
            }
            finally
            {
                // Mark report as no longer refreshing
                ExcelWorkbook.CurrentRefreshingFreestyleReport = null;
            }
        }

        /// <summary>
        /// The flag is set here, just before writing to the sheet, and cleared in Serialise's
        /// finally block.
        /// </summary>
        protected override BeforeSerialiseToSheetEventArgs OnBeforeSerialiseToSheet(TalmeVio.Model.Range colMems, TalmeVio.Model.Range rowMems, TalmeVio.Model.Range dataArea)
        {
            // Flag this report as the one currently refreshing
            ExcelWorkbook.CurrentRefreshingFreestyleReport = _freestyleRep;
            return base.OnBeforeSerialiseToSheet(colMems, rowMems, dataArea);
        }

        protected override void FillFormats(Rectangle originalColRect, Rectangle originalRowRect, Rectangle originalDataRect)
        {
            // Ensure selection is consistent during/after refresh.
            // This is to ensure that any Action Socket styles get applied to the current, not old, selection
            var currentSelection = _wbs.ActiveCell;

            base.FillFormats(originalColRect, originalRowRect, originalDataRect);

            // Selecting the captured cell again keeps the selection the user had when formatting
            // began.
            currentSelection.ExcelRange.Select();
        }
    }
}
