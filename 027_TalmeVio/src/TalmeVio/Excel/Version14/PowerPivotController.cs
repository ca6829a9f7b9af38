/*
 * Keeps the add-in's own Power Pivot connection definitions pointed at the workbook's current full
 * name, and in Excel versions below 15 also reconnects the workbook's embedded-model OLE DB
 * connections. The constructor's event subscriptions drive all the work: one handler runs after
 * the model reads its definitions and one after each save. From version 15 on, only the add-in's
 * own Power Pivot connections have to exist. Below 15, the workbook must also contain an
 * embedded-model connection, and only the read path reconnects.
 */
namespace TalmeVio.Excel.Version14
{
    using Microsoft.Office.Interop.Excel;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using TalmeVio.Data;


    public class PowerPivotController
    {
        DataEngine     _de;
        TalmeVio.Excel.Model.Workbook _book;
        Workbook _workbook;
        Application _app;

        /// <summary>
        /// Follows the workbook's Power Pivot connections: after the book's definitions are read and after each successful
        /// save, the add-in's own Power Pivot connections take the book's location. Core keeps no reference; the handlers do.
        /// </summary>
        public PowerPivotController(DataEngine de, TalmeVio.Excel.Model.Workbook book, Workbook workbook, Application app)
        {
            _de = de;
            _book = book;
            _workbook = workbook;
            _app = app;
            // These subscriptions give the model and the interop workbook references to this
            // controller, which keeps it reachable while they live.
            book.AfterReadXml += AfterReadXml;
            workbook.AfterSave += AfterSave;
        }

		private void AfterReadXml(object sender, EventArgs e) {
            if (TalmeVio.Excel.Model.WorkbookSet.ExcelVersion >= 15) {
                if (TalmeVioHasPowerPivotConnection) {
                    foreach (WorkbookConnection conn in _workbook.Connections) {
						var isPowerPivotConnection = conn.Type;
                    }

                    UpdateBookLocation();
                }
            }
            else {
                // The location is rewritten before the reconnect, so the reconnect runs after the
                // add-in's definitions already carry the new location.
                if (BookHasPowerPivot && TalmeVioHasPowerPivotConnection) {
                    UpdateBookLocation();
                    RefreshPowerPivotConnections();
                }
            }
        }
        /// <summary>
        /// A failed save (Success false) leaves every location untouched.
        /// </summary>
        private void AfterSave(bool Success) {
            if (Success) {
                if (TalmeVio.Excel.Model.WorkbookSet.ExcelVersion >= 15) {
                    if (TalmeVioHasPowerPivotConnection) {
                        UpdateBookLocation();
                    }
                }
                else {
                    if (BookHasPowerPivot && TalmeVioHasPowerPivotConnection) {
                        UpdateBookLocation();
                    }
                }
            }
        }

        /// <summary>
        /// After a Save As under a new name, FullName changes, so each add-in Power Pivot
        /// connection still holding the old name is closed in the data engine and then given the
        /// new Location. Connections that already match are neither closed nor modified.
        /// </summary>
        private void UpdateBookLocation() {
            var newLocation = _book.FullName;
            foreach (var pppconn in TalmeVioPowerPivotConnections) {
                // The plain string comparison is ordinal and case-sensitive, so a location that
                // differs only in letter case counts as changed.
                if (((IDictionary<string, string>)pppconn.Properties)["Location"] != newLocation) {
                    _de.CloseConnection(pppconn);
                    ((IDictionary<string, string>)pppconn.Properties)["Location"] = newLocation;
                }
            }
        }

        private bool TalmeVioHasPowerPivotConnection
        {
            get { return TalmeVioPowerPivotConnections.Any(); }
        }

        /// <summary>
        /// The filter is lazy and runs again on every enumeration, so the Any check and the update
        /// loop each scan the book's connections separately.
        /// </summary>
        private IEnumerable<TalmeVio.Data.Connection> TalmeVioPowerPivotConnections
        {
            get
            {
                return ((IEnumerable<TalmeVio.Data.Connection>)_book.Connections).Where(c => c.Type.IsPowerPivot());
            }
        }


        private bool BookHasPowerPivot
        {
            get { return PowerPivotConnections.Any(); }
        }
        private void RefreshAllPowerPivots() {
            foreach (PivotCache pc in PowerPivotCaches)
                pc.Refresh();
        }
        /// <summary>
        /// Caches that report a live connection are skipped and only disconnected ones are
        /// refreshed.
        /// </summary>
        private void RefreshDisconnectedPowerPivots() {
            foreach (PivotCache pc in PowerPivotCaches)
                if (!pc.IsConnected)
                    pc.Refresh();
        }
        private void RefreshPowerPivotConnections() {
            foreach (OLEDBConnection conn in PowerPivotConnections)
                conn.Reconnect();
        }


        /// <summary>
        /// Power Pivot caches are OLAP caches with cube command type whose connection string
        /// contains the embedded data-source marker, matched case-insensitively.
        /// </summary>
        private IEnumerable<PivotCache> PowerPivotCaches
        {
            get {
                var pcs = _workbook.PivotCaches();
                if (pcs.Count == 0)
                    return Enumerable.Empty<PivotCache>();
                else
                    return pcs.Cast<PivotCache>().Where(pc => pc.OLAP && pc.CommandType == XlCmdType.xlCmdCube && StringExtensions.Contains(pc.Connection.ToString(), "Data Source=$Embedded$", StringComparison.OrdinalIgnoreCase));
            }
        }

        private IEnumerable<PivotCache> DistinctPowerPivotCaches
        {
            get
            {
                var pcs = _workbook.PivotCaches();
                if (pcs.Count == 0)
                    return Enumerable.Empty<PivotCache>();
                else
                {
                    // The anonymous type compares by value, so caches sharing both connection
                    // string and command text collapse to one pair. For example, three matching
                    // caches of which two share both strings give two pairs.
                    var uniquePcInfo = pcs.Cast<PivotCache>()
                        .Where(pc => pc.OLAP && pc.CommandType == XlCmdType.xlCmdCube && StringExtensions.Contains(pc.Connection.ToString(), "Data Source=$Embedded$", StringComparison.OrdinalIgnoreCase))
                        .Select(pc => new { Connection = pc.Connection.ToString(), Command = pc.CommandText.ToString() })
                        .Distinct();
                    var uniquePcs = new List<PivotCache>();
                    // For each pair, the first cache in workbook order with those exact strings is
                    // returned. That cache passed the filter, so it is always found.
                    foreach (var pcInfo in uniquePcInfo)
                        uniquePcs.Add(pcs.Cast<PivotCache>().Where(pc => pc.Connection.ToString() == pcInfo.Connection && pc.CommandText.ToString() == pcInfo.Command).First());
                    return uniquePcs;
                }
            }
        }


        /// <summary>
        /// These are the workbook-level counterparts of the caches: OLE DB connections with cube
        /// command type and the same embedded marker, used by BookHasPowerPivot and the reconnect
        /// loop.
        /// </summary>
        private IEnumerable<OLEDBConnection> PowerPivotConnections
        {
            get
            {
                return _workbook.Connections.Cast<WorkbookConnection>()
                    .Where(conn => conn.Type == XlConnectionType.xlConnectionTypeOLEDB && conn.OLEDBConnection.CommandType == XlCmdType.xlCmdCube && StringExtensions.Contains(conn.OLEDBConnection.Connection.ToString(), "Data Source=$Embedded$", StringComparison.OrdinalIgnoreCase))
                    .Select(conn => conn.OLEDBConnection);
            }
        }


    }
}
