using System;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// The pager's properties as the WinForms controls call them: shows the IPagerEditor dialog
    /// for the pager, which edits it in place.
    /// </summary>
    public class PagerPropertiesForm : IDisposable
    {
        private readonly WorkbookSet _workbookSet;
        private readonly Workbook _workbook;
        private readonly Pager _pager;

        public PagerPropertiesForm(WorkbookSet workbookSet, Workbook workbook, Pager pager)
        {
            _workbookSet = workbookSet;
            _workbook = workbook;
            _pager = pager;
        }

        public DialogResult ShowDialog(IWin32Window owner = null)
        {
            bool? result = FormExtensions.ShowDialog<IPagerEditor>(f => f.SetContext(_workbookSet, _workbook, _pager), null, owner?.Handle);
            return result == true ? DialogResult.OK : DialogResult.Cancel;
        }

        public void Dispose()
        {
        }
    }
}
