/*
 * Copies one small multiple chart into another through its XML, then ties the copy's report to
 * this workbook's connection and rebuilds it.
 */
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    public partial class SmallMultiplePane
    {
        private void CopyChart(TalmeVio.Excel.Model.SmallMultipleChart source, TalmeVio.Excel.Model.SmallMultipleChart target)
        {
            TaskPaneCopy.Copy(source, target, _workbook);
            TaskPaneCopy.Reconnect(target.Report, target.Query, _workbook, _workbookset.DataEngine);
        }
    }
}
