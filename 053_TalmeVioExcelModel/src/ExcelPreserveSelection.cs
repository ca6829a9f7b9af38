/*
 * Records Excel's current selection when constructed. On Dispose, it re-selects that selection if
 * it was a range and the selection has since changed, so the object suits a using block.
 */
using System;

namespace TalmeVio.Excel.Model
{
    public class ExcelPreserveSelection : IDisposable
    {
        private Microsoft.Office.Interop.Excel.Application _app;
        private object _selection;
        public ExcelPreserveSelection(Microsoft.Office.Interop.Excel.Application app)
        {
            try
            {
                _app = app;
                // If reading Selection fails, _selection stays null and Dispose restores nothing.
                _selection = app.Selection;
            }
            catch
            {
                _selection = null;
            }
        }

        public void Dispose()
        {
            try
            {
                // Selections that are not ranges are not restored, and any error while restoring
                // is swallowed.
                if (_selection != null && _selection != _app.Selection)
                {
                    if (_selection is Microsoft.Office.Interop.Excel.Range r)
                    {
                        r.Select();
                    }
                }
            }
            catch { }
        }
    }
}
