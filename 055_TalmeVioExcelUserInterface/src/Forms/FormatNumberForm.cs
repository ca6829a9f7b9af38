/*
 * Lets the user pick a number format in Excel's built-in Format Number dialog, using a sample
 * value in a scratch cell on the workbook's "TalmeVioFormats" sheet, then reads the chosen format,
 * font family and font size back from that cell. The sheet is made visible for the dialog, and the
 * finally block puts back its original visibility. All of this runs inside an ExcelHideUpdate
 * scope, and at the end the cell that was active before the call is activated again.
 */
using System;
using System.Linq;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public static class FormatNumberForm
    {
        /// <summary>
        /// Overload for callers that only need the number format; the font family and size outputs
        /// are discarded.
        /// </summary>
        public static bool ShowFormatForm(WorkbookSet oWorkbookSet, Workbook oWB, string strFormat, out string numberformat)
        {
            return ShowFormatForm(oWorkbookSet, oWB, strFormat, out numberformat, out _, out _);
        }

        public static bool ShowFormatForm(WorkbookSet oWorkbookSet, Workbook oWB, string strFormat, out string numberformat, out string fontfamily, out int fontsize)
        {
            bool bResult = false;

            using (new ExcelHideUpdate(oWorkbookSet.Application))
            {
                // Captured before the formats sheet is activated, so the user's position can be
                // restored at the end.
                Range ActiveCell = oWorkbookSet.ActiveCell;
                // The sheet has to exist before it is looked up by name below.
                oWorkbookSet.EnsureFormatSheetExists(oWB);
                oWB.UpdateFormats();

                Worksheet FormatSheet = (Worksheet)oWB.Worksheets["TalmeVioFormats"];
                // The original visibility is kept so the finally block changes it back only if
                // this method changed it.
                TalmeVio.Model.Worksheet.Visibility FormatSheetVisible = FormatSheet.Visible;

                try
                {
                    if (FormatSheetVisible != TalmeVio.Model.Worksheet.Visibility.Visible)
                    {
                        FormatSheet.Visible = TalmeVio.Model.Worksheet.Visibility.Visible;
                    }
                    // The sheet must be visible before it can be activated; the scratch cell is
                    // then activated and selected so the dialog works on it.
                    FormatSheet.Activate();
                    Range xlRange = (Range)FormatSheet.Cells[1, 0];
                    // Sample number that the dialog uses for its preview.
                    xlRange.Value = 1234.56;
                    xlRange.Activate();
                    xlRange.ExcelRange.Select();

                    // Null or empty input falls back to "General" so the cell always gets a valid
                    // format.
                    if (string.IsNullOrEmpty(strFormat))
                    {
                        strFormat = "General";
                    }

                    xlRange.NumberFormat = strFormat;

                    using (ExcelSafeLocale.BeginSafeLocale())
                    {
                        Microsoft.Office.Interop.Excel.Dialog xlsdlg = oWorkbookSet.Application.Dialogs[Microsoft.Office.Interop.Excel.XlBuiltInDialog.xlDialogFormatNumber];
                        bResult = xlsdlg.Show();
                    }

                    // On OK, the results are whatever the dialog wrote into the cell; on cancel,
                    // the outputs are null, -1 and null.
                    if (bResult)
                    {
                        fontfamily = xlRange.FontFamily;
                        fontsize = xlRange.FontSize;
                        numberformat = xlRange.NumberFormat;
                    }
                    else
                    {
                        fontfamily = null;
                        fontsize = -1;
                        numberformat = null;
                    }
                    // The scratch value is cleared so it doesn't stay on the formats sheet.
                    xlRange.Value = "";
                }
                finally
                {
                    if (FormatSheetVisible != TalmeVio.Model.Worksheet.Visibility.Visible)
                    {
                        FormatSheet.Visible = FormatSheetVisible;
                    }
                }

                ActiveCell.Worksheet.Activate();
                ActiveCell.Activate();
            }

            return bResult;
        }
    }
}
