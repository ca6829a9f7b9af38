/*
 * Copies a tabular report through its XML; passing no report makes Reconnect rebuild the copy as a
 * query on this workbook.
 */
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    public partial class TabularPane
    {
        private void CopyReport(TabularReport source, TabularReport target)
        {
            TaskPaneCopy.Copy(source, target, _workbook);
            TaskPaneCopy.Reconnect(null, target, _workbook, _workbookSet.DataEngine);
        }
    }
}
