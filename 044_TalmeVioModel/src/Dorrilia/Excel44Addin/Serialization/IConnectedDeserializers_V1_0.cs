namespace TalmeVio.Model.Dorrilia.Excel44Addin.Serialization
{
    /// <summary>
    /// Reads the connected-workbook properties stored in a workbook, and removes them.
    /// </summary>
    public interface IConnectedWorkbookDeserializer_V1_0
    {
        bool TryDeserialize(Workbook book, out ConnectedWorkbook_V1_0 dorriliaBook);
        void Clear(Workbook workbook);
    }

    /// <summary>
    /// Reads the connected-worksheet properties stored in a sheet, and removes them.
    /// </summary>
    public interface IConnectedWorksheetDeserializer_V1_0
    {
        bool TryDeserialize(Worksheet sheet, out ConnectedWorksheet_V1_0 dorriliaSheet);
        void Clear(Worksheet sheet);
    }
}
