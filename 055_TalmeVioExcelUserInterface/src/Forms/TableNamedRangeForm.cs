using System;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// A table's linked named range as the WinForms controls edit it: shows the
    /// ITableNamedRangeEditor dialog for the range, which edits it in place.
    /// </summary>
    public class TableNamedRangeForm : IDisposable
    {
        private readonly Table _table;
        private readonly LinkedNamedRange<Table.NamedRangeTypes> _namedRange;

        public TableNamedRangeForm(WorkbookSet workbookSet, Table table, LinkedNamedRange<Table.NamedRangeTypes> namedRange)
        {
            _table = table;
            _namedRange = namedRange;
        }

        public DialogResult ShowDialog(IWin32Window owner = null)
        {
            bool? result = FormExtensions.ShowDialog<ITableNamedRangeEditor>(f => f.SetContext(_table, _namedRange), null, owner?.Handle);
            return result == true ? DialogResult.OK : DialogResult.Cancel;
        }

        public void Dispose()
        {
        }
    }
}
