/*
 * Adds extension helpers for connections and value tuples: detecting an offline cube file held by
 * the workbook, expanding a mashup connection into its source connections, and finding the sheet
 * cell where a value tuple is written.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.MultidimensionalMashup;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TalmeVio.Model.DataModel
{
    public static class DataExtensions
    {
        /// <summary>
        /// All three conditions must hold, checked left to right: a server path ending in .cub in
        /// any case, a stored offline cube GUID property, and a non-null workbook entry for that
        /// GUID; a malformed GUID string makes Guid.Parse throw.
        /// </summary>
        public static bool IsOfflineCube(this Connection conn, Workbook book) =>
            conn.Server.Value.EndsWith(".cub", StringComparison.OrdinalIgnoreCase) &&
            conn.Properties.TryGetValue(TalmeVio.Data.Properties.Connection.OfflineCubeGuid, out var g) &&
            book.OfflineCubes[Guid.Parse(g)] != null;

        public static IEnumerable<Connection> GetUnderlyingConnections(this Connection conn)
        {
            // If the connection is query, there are child connections to underlying data connections in use.
            if (conn.Type == ConnectionType.Mashup)
            {
                // The sequence is lazy, so each source's Connection is read only when the caller
                // enumerates it.
                return conn.MashupDefinition.Sources.Select(x => x.Connection);
            }
            // A connection that is not a mashup is its own single underlying connection.
            return new[] { conn };
        }
        public static Point GetWriteLocation(this TalmeVio.Data.ValueTuple vt, bool throwIfNotFound = false)
        {
            Point memberHeadersPoint;
            // An explicit cell address takes priority over a range; the parsed column becomes X
            // and the row becomes Y.
            if (!string.IsNullOrEmpty(vt.CellAddress))
            {
                SpreadsheetCommon.ParseCellAddress(vt.CellAddress, out string _, out int col, out int row);
                memberHeadersPoint = new Point(col, row);
            }
            else if (vt is RangeBasedValueTuple dt)
            {
                memberHeadersPoint = dt.Range.Location;
            }
            else
            {
                if (!throwIfNotFound)
                {
                    // (-1, -1) signals no location when the caller did not ask for an exception.
                    return new Point(-1, -1);
                }

                throw new ArgumentException();
            }

            return memberHeadersPoint;
        }
    }
}
