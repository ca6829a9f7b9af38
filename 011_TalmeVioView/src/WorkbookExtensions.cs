/*
 * Helpers for creating a new report in a workbook: picking a grid title that no existing grid
 * uses, and deciding whether to offer a cube picker and which connection it starts from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;

namespace TalmeVio.View
{
    public static class WorkbookExtensions
    {
        /// <summary>
        /// Returns null when the grid has no title or its title contains placeholders. Otherwise it
        /// asks for a variant of the title that no grid in the workbook already has.
        /// </summary>
        public static string CreateNewGridTitle(this Workbook workbook, Grid oGrid)
        {
            string title = null;

            if (!string.IsNullOrEmpty(oGrid.Title) && !GridSerialiser.TitleHasPlaceholders(oGrid))
            {
                title = oGrid.Title.GetNextUniqueOrdinal(null, s => workbook.FindGrid(g => g.Title == s) == null);
            }

            return title;
        }

        public static bool ShowCubePickerForNewReport(this Workbook workbook, DataEngine de, IEnumerable<Connection> connections, out Connection conn)
        {
            // There is no picker when there are no connections or when the workbook already has
            // relational connections.
            if (!connections.Any() ||
                    workbook.RelationalConnections.Count > 0)
            {
                conn = null;
                return false;
            }

            var connGroups =
                connections.GroupBy(c => new { Type = c.Type, Server = c.Server.Value, Database = c.Database.Value })
                            .Select(sameServerAndDb => sameServerAndDb);


            const int singleDatabase = 1;
            int connGroupsCount = connGroups.Count();
            // With one server and database, the picker appears only for an OLAP connection that
            // exposes at least two cubes. With several, it appears only if every connection is
            // OLAP, and it starts from the first connection.
            if (connGroupsCount == singleDatabase)
            {
                conn = connGroups.First().First();
                if (!CanUseCubePicker(conn) || de.GetCubes(conn).Count < 2)
                {
                    conn = null;
                    return false;
                }
                return true;
            }
            else if (connGroupsCount > 1 && connections.All(CanUseCubePicker))
            {
                conn = connections.First();
                return true;
            }
            conn = null;
            return false;
        }

        public static bool CanUseCubePicker(Connection conn)
        {
            // these are the 2 OLAP connection types
            return conn.Type == ConnectionType.AnalysisServices || conn.Type == ConnectionType.AnalysisServicesTabularVertipaq;
        }
    }
}
