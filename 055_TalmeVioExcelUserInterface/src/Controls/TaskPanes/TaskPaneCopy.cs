using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    /// <summary>
    /// The task panes edit a copy of their object and copy it back on Apply. A copy is made
    /// through the object's XML, read with the workbook's reader, and the copy's query is then
    /// tied to this workbook's connection and rebuilt, as the model's own Clone methods do.
    /// </summary>
    internal static class TaskPaneCopy
    {
        internal static void Copy(SerialisableObject source, SerialisableObject target, TalmeVio.Model.Workbook workbook)
        {
            using (new UnknownElementReader(workbook.ReadCustomXml))
            {
                target.Xml = source.Xml;
            }
        }

        internal static void Reconnect(TalmeVio.Data.ReportDefinition.Report report, ITableQuery query, TalmeVio.Model.Workbook workbook, DataEngine dataEngine)
        {
            if (report != null)
            {
                workbook.UpdateConnection(report);
                dataEngine.RebuildReport(report);
            }
            else if (query != null)
            {
                workbook.UpdateConnection(query);
                dataEngine.RebuildQuery(query);
            }
        }
    }
}
