/*
 * Top-level workbook record that joins the workbook settings to a list of multi-sheet groups, with
 * the version defaulting to 1.0.0.0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Model.Dorrilia.Excel44Addin
{
    public class ConnectedWorkbook_V1_0
    {
        public Version Version { get; set; } = new Version(1, 0, 0, 0);
        public WorkbookSettings_V1_0 WorkbookSettings { get; set; }
        public IEnumerable<MultiSheetGrouping_V1_0> GroupedConnections { get; set; }
        /// <summary>
        /// False when the group list is null or when no group has IsSync set.
        /// </summary>
        public bool HasSyncedConnections => GroupedConnections != null && GroupedConnections.Any(c => c.IsSync);
    }
}
