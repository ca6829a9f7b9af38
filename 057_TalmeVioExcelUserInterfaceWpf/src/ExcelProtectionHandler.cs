/*
 * Unprotects every protected worksheet of a workbook that has a sheet password for the life of the
 * handler, and Dispose protects them again. A static list shared by all instances records the
 * workbooks held open. A second handler for the same workbook therefore changes nothing and leaves
 * the restore to the first one. Screen updating and events are suspended while protection changes.
 * Each construction must be matched by Dispose, or the workbook stays in the list and later
 * handlers skip it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Wpf
{
    public partial class ExcelProtectionHandler : IDisposable
    {
        /// <summary>
        /// True only for the handler that added the workbook to the shared list. Only that handler
        /// removes the workbook and protects the sheets again.
        /// </summary>
        private bool _madeUnprotected;
        /// <summary>
        /// The workbooks some handler currently holds unprotected, shared by all handlers.
        /// </summary>
        private static List<Workbook> _inProtection;
        private Workbook _workbook;
        private List<Worksheet> _protectedSheets;
        public bool WasProtected
        {
            get
            {
                return _protectedSheets != null! && _protectedSheets.Count > 0;
            }
        }

        public ExcelProtectionHandler(Workbook wb)
        {
            _workbook = wb;
            // With no workbook, an empty password or the text "(Null)", nothing is unprotected and
            // WasProtected stays false.
            if(_workbook == null! || string.IsNullOrEmpty(_workbook.SheetPassword) || _workbook.SheetPassword == "(Null)")
            {
                return;
            }

            if(_inProtection == null)
            {
                _inProtection = new List<Workbook>();
            }

            if (!_inProtection.Contains(_workbook))
            {
                _madeUnprotected = true;
                _inProtection.Add(_workbook);
                _protectedSheets = new List<Worksheet>();
                using (new ExcelHideUpdate(_workbook.ExcelWorkbook.Application, SuspendItems.ScreenUpdating | SuspendItems.Events))
                {
                    foreach (Worksheet sh in _workbook.Worksheets)
                    {
                        if (sh.IsProtected)
                        {
                            sh.ProtectionPassword = _workbook.SheetPassword;
                            sh.IsProtected = false;

                            // A sheet is recorded only if unprotecting took effect, so Dispose
                            // protects again just the sheets this handler opened.
                            if (!sh.IsProtected)
                            {
                                _protectedSheets.Add(sh);
                            }
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            if (_workbook == null!)
            {
                return;
            }

            if (_madeUnprotected)
            {
                // Removing the workbook first lets a later handler take it over.
                _inProtection?.Remove(_workbook);

                if (_protectedSheets != null! && _protectedSheets.Any())
                {
                    using (new ExcelHideUpdate(_workbook.ExcelWorkbook.Application, SuspendItems.ScreenUpdating | SuspendItems.Events))
                    {
                        _protectedSheets.ForEach(sh => sh.IsProtected = true);
                        _protectedSheets.Clear();
                    }
                }
            }

            _workbook = null!;
        }

        /// <summary>
        /// Sets ProtectDownload on exactly the sheets this handler unprotected and clears it on all
        /// the others. After Dispose the method returns early.
        /// </summary>
        public void UpdateWorksheets()
        {
            if (_workbook == null!)
            {
                return;
            }

            foreach (Worksheet ws in _workbook.Worksheets)
            {
                ws.ProtectDownload = _protectedSheets != null! && _protectedSheets.Contains(ws);
            }
        }
    }
}
