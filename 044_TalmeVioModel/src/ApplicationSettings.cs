/*
 * Caches a process-wide cell format file whose path is set through V5FormatFileLocation. Setting
 * the path drops the cache, and the next read of V5FormatFile loads the file. It then merges a
 * black solid hairline border into every format named cols, rows or data. A missing path or file
 * gives null, and the load is retried on each later read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalmeVio.Collections;

namespace TalmeVio.Model
{
    public static class ApplicationSettings
    {
        static string _v5FormatFileLocation;
        static CellFormatFile _v5FormatFile;
        public static string V5FormatFileLocation
        {
            get => _v5FormatFileLocation;
            set
            {
                // Clearing the cached file makes the next V5FormatFile read load from the new
                // path.
                _v5FormatFileLocation = value;
                _v5FormatFile = null;
            }
        }

        public static CellFormatFile V5FormatFile
        {
            get
            {
                if (_v5FormatFile == null && !string.IsNullOrEmpty(V5FormatFileLocation) && File.Exists(V5FormatFileLocation))
                {
                    // The field is assigned before the merge because V5FormatsForGridBorders reads
                    // V5FormatFile again. If the field were still null, that read would re-enter
                    // this branch without end.
                    _v5FormatFile = new CellFormatFile();
                    _v5FormatFile.LoadXml(V5FormatFileLocation);

                    var dottedBorderFormat = new CellFormat();
                    dottedBorderFormat.Borders.Color = System.Drawing.Color.Black;
                    dottedBorderFormat.Borders.Style = Borders.BorderStyles.Solid;
                    dottedBorderFormat.Borders.Weight = Borders.BorderWeights.Hairline;

                    V5FormatsForGridBorders.ForEach(fmt => fmt.Merge(dottedBorderFormat));
                }
                return _v5FormatFile;
            }
        }

        /// <summary>
        /// Returns the CellFormats that are of interest when trying to calculate thing like borders etc...
        /// </summary>
        public static IEnumerable<CellFormat> V5FormatsForGridBorders
        {
            get
            {
                // An empty sequence instead of null lets callers enumerate without a check.
                if (V5FormatFile == null)
                    return Array.Empty<CellFormat>();

                return from formatcollection in V5FormatFile
                       from format in formatcollection
                       where format.Name == "cols" || format.Name == "rows" || format.Name == "data"
                       select format;
            }
        }
    }
}
