/*
 * Runs a SQL statement on one of the workbook's relational connections and turns the rowset into a
 * two-dimensional object array for the sheet. It can add a header row, and it turns date columns
 * into OLE Automation date numbers.
 */
using System;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.SpreadsheetFunctions
{
    public class RelationalQueryOptimiser
    {
        private Workbook _book;
        private DataEngine _de;

        public RelationalQueryOptimiser(Workbook book, DataEngine de)
        {
            _book = book;
            _de = de;
        }

        /// <summary>
        /// connectionID indexes _book.RelationalConnections. ExecuteQueryReader must fill the
        /// handler's Rowset before GetResultArray is called, because the array is built entirely
        /// from that Rowset.
        /// </summary>
        public object[,] GetSqlArrayLookup(int connectionID, string sql, int headerHandling)
        {
            var rcon = _book.RelationalConnections[connectionID];
            var reader = GetRowsetToArrayHandler(headerHandling);
            _de.ExecuteQueryReader(rcon, sql, reader);
            return reader.GetResultArray();
        }

        /// <summary>
        /// Each call returns a fresh handler, so no rowset is shared between queries.
        /// </summary>
        internal static ArrayReaderHandler GetRowsetToArrayHandler(int headerHandling)
        {
            return new ArrayReaderHandler() { HeaderHandling = headerHandling };
        }

       
      

        internal class ArrayReaderHandler : RowsetReader
        {
            public int HeaderHandling { get; set; }

            /// <summary>
            /// HeaderHandling 0 means no header row, 1 puts field names in row 0, and any other
            /// value puts captions there. For example, 3 data rows, 2 columns and HeaderHandling 2
            /// give a 4x2 array, with captions in row 0 and data in rows 1 to 3.
            /// </summary>
            public object[,] GetResultArray()
            {
                //extra row(s) for header
                int extraCapacity = (HeaderHandling != 0) ? 1 : 0;
                
                object[,] res = new object[Rowset.Data.Count + extraCapacity, Rowset.Columns.Count];
                
                if (HeaderHandling != 0)
                {
                    for (int i = 0; i < Rowset.Columns.Count; i++)
                    {
                        var rcol = Rowset.Columns[i];
                        res[0, i] = (HeaderHandling == 1) ? rcol.FieldName : rcol.Caption;
                    }
                }

                for (int r = 0; r < Rowset.Data.Count; r++)
                {
                    for (int c = 0; c < Rowset.Columns.Count; c++)
                    {
                        // Data rows are shifted down by extraCapacity so that they sit below the
                        // header.
                        res[r + extraCapacity, c] = Rowset.Data[r][c];
                    }
                }

                //for date columns - convert to OA times
                for (int c = 0; c < Rowset.Columns.Count; c++)
                {
                    // The loop starts at extraCapacity so header text is never cast. Null dates
                    // stay null, and other values become ToOADate doubles.
                    if (Rowset.Columns[c].DataType == DataTypes.DateTime)
                    {
                        for (int r = extraCapacity; r <= res.GetUpperBound(0); r++)
                        {
                            if (res[r, c] != null)
                            {
                                res[r, c] = ((DateTime)res[r, c]).ToOADate();
                            }
                        }
                    }
                }


                return res;
            }
        }
    }
}
