/*
 * Wraps a rowset handler to page its rows. Headers pass through. Only rows from Paging.Position
 * through Position plus PageSize minus 1 are forwarded, renumbered from zero. Every value is also
 * copied into Rowset, up to RowCacheMaxSize rows, so the result can be replayed later. Paging must
 * be set before OnBegin. Format strings are kept whole in Rowset, and only the page's slice is
 * forwarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.Access
{
    public class PagingReaderHandler : RowsetReaderHandler
    {
        private RowsetReaderHandler _originalHandler;

        //Row cache size limit, -1 if no limit on the cache size.
        public static int RowCacheMaxSize = -1;

        public PagingReaderHandler(RowsetReaderHandler originalHandler)
        {
            _originalHandler = originalHandler;
        }

        public PagingBase Paging { get; set; }

        public Rowset Rowset { get; private set; }

        public override bool ReadHeaders
        {
            get
            {
                return _originalHandler.ReadHeaders;
            }
        }

        public override bool ReadData
        {
            get
            {
                return _originalHandler.ReadData;
            }
        }

        private int firstrow;
        private int lastrow;

        public override void OnBegin()
        {
            // E.g. Position 20 and PageSize 10 give rows 20 to 29; a null PageSize makes Value
            // throw.
            firstrow = Paging.Position;
            lastrow = firstrow + Paging.PageSize.Value - 1;

            _originalHandler.OnBegin();
        }

        public override void OnBeforeHeaders()
        {
            // Each header pass starts a fresh Rowset, whose column count later sets the width of
            // each row buffer.
            Rowset = new Rowset();
            _originalHandler.OnBeforeHeaders();
        }

        public override void OnHeader(RowsetColumn Column)
        {
            Rowset.Columns.Add(Column);
            _originalHandler.OnHeader(Column);
        }

        public override void OnAfterHeaders()
        {
            _originalHandler.OnAfterHeaders();
        }


        private int rowindex;
        private object[] rowdata;


        public override void OnBeforeData()
        {
            // -1 matches no row, so the first data call always starts a new row buffer.
            rowindex = -1;
            _originalHandler.OnBeforeData();
        }

        /// <summary>
        /// A new buffer starts whenever Row differs from the previous call's row, so a row's values
        /// must arrive together. Once the cache holds RowCacheMaxSize rows, later buffers are still
        /// filled but not kept.
        /// </summary>
        private void CheckRow(int row)
        {
            if (row != rowindex)
            {
                rowdata = new object[Rowset.Columns.Count];

                //If our cache size is not exceeded then add the row to Data.
                if ((RowCacheMaxSize == -1) || (Rowset.Data.Count < RowCacheMaxSize))
                {
                    Rowset.Data.Add(rowdata);
                }
                rowindex = row;
            }
        }

        public override void OnData(int Column, int Row, bool? Value)
        {
            CheckRow(Row);
            rowdata[Column] = Value;
            // Rows are renumbered relative to the page; e.g. with firstrow 20, row 23 is forwarded
            // as 3.
            if (Row >= firstrow && Row <= lastrow)
            {
                _originalHandler.OnData(Column, Row - firstrow, Value);
            }
        }

        public override void OnData(int Column, int Row, DateTime? Value)
        {
            CheckRow(Row);
            rowdata[Column] = Value;
            if (Row >= firstrow && Row <= lastrow)
            {
                _originalHandler.OnData(Column, Row - firstrow, Value);
            }
        }

        public override void OnData(int Column, int Row, double? Value)
        {
            CheckRow(Row);
            rowdata[Column] = Value;
            if (Row >= firstrow && Row <= lastrow)
            {
                _originalHandler.OnData(Column, Row - firstrow, Value);
            }
        }

        public override void OnData(int Column, int Row, string Value)
        {
            CheckRow(Row);

            rowdata[Column] = Value;
            if (Row >= firstrow && Row <= lastrow)
            {
                _originalHandler.OnData(Column, Row - firstrow, Value);
            }
        }

        public override void OnDataFormat(List<string[]> cellFormats)
        {
            this.Rowset.CellFormats = cellFormats;
            // Start and count are clamped to the list. E.g. with 25 format rows and rows 20 to 29,
            // start is 20 and count is min(10, 5) = 5. With 15 rows, start is 15 and count is 0,
            // giving an empty list. A null list is forwarded as null.
            int start = cellFormats == null ? 0 : Math.Min(firstrow, cellFormats.Count);
            int count = cellFormats == null ? 0 : Math.Max(0, Math.Min(lastrow - firstrow + 1, cellFormats.Count - start));
            _originalHandler.OnDataFormat(cellFormats == null ? cellFormats : cellFormats.GetRange(start, count));
        }

        public override void OnAfterData()
        {
            _originalHandler.OnAfterData();
        }

        public override void OnEnd()
        {
            _originalHandler.OnEnd();
        }
    }

}
