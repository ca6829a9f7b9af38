using System;
using System.Collections.Generic;
using TalmeVio.Data;

namespace TalmeVio.Model.CubeDefinition
{
    /// <summary>
    /// Builds a cube from a cube definition over worksheet tables, and maps the cube's levels and
    /// measures to the worksheet columns that writeback uses.
    /// </summary>
    public interface ISpreadsheetCubeBuilder
    {
        Connection BuildCube(DataEngine de, Workbook book, Database db);

        void UpdateExistingConnections(Connection conn, Workbook book);

        int GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Hierarchy hier, int lvl, out int keycol);

        int GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Hierarchy hier, Level lvl, out int keycol);

        int GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Hierarchy hier, int lvl);

        int GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Level lvl);

        int GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Measure meas);

        Dictionary<String, int> GetWritebackWorksheetLayout(Cube cube);

        IEnumerable<String> GetRequiredFields(Cube cube, bool IncludeLevels, bool IncludeMeasures);
    }
}
