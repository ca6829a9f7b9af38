using System;
using System.Runtime.InteropServices;

namespace TalmeVio.Excel.Model.Extensions
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Helpers on the Excel objects: screen updating that tolerates a busy Excel, clearing a grouped sheet
    /// selection, and the workbook blacklist kept by WorkbookSet.
    /// </summary>
    public static class ExcelExtensions
    {
        /// <summary>Turns screen updating on or off; Excel refuses while busy (cell edit), which is ignored.</summary>
        public static void SetScreenUpdating(this Excel.Application application, bool screenUpdating)
        {
            try
            {
                if (application.ScreenUpdating != screenUpdating)
                    application.ScreenUpdating = screenUpdating;
            }
            catch (COMException)
            {
            }
        }

        /// <summary>When several sheets are selected (group mode) only the active sheet stays selected.</summary>
        public static void ClearMultiSheetSelection(this Excel.Application application)
        {
            try
            {
                if (application.ActiveSheet is Excel.Worksheet sheet)
                    sheet.Select(true);
            }
            catch (COMException)
            {
            }
        }

        public static void Blacklist(this Excel.Workbook workbook, WorkbookSet.OpenOptions type, bool userCanUnblacklist)
        {
            WorkbookSet.Blacklist(workbook, type, userCanUnblacklist);
        }

        public static bool IsBlacklisted(this Excel.Workbook workbook, out WorkbookSet.OpenOptions type)
        {
            return WorkbookSet.IsBlacklisted(workbook, workbook?.Application.Workbooks, out type);
        }

        public static bool Unblacklist(this Excel.Workbook workbook)
        {
            return WorkbookSet.Unblacklist(workbook);
        }

        public static bool UserCanActivate(this Excel.Workbook workbook)
        {
            return WorkbookSet.UserCanActivate(workbook);
        }
    }
}
