/*
 * Copies one treemap into another for the pane's workbook, then reconnects the target's report and
 * query to the workbook set's data engine.
 */
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    public partial class TreemapCubePane
    {
        private void CopyTreemap(TalmeVio.Model.Treemap source, TalmeVio.Model.Treemap target)
        {
            TaskPaneCopy.Copy(source, target, _workbook);
            TaskPaneCopy.Reconnect(target.Report, target.Query, _workbook, _workbookset.DataEngine);
        }
    }
}
