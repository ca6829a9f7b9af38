/*
 * Wraps another rowset handler and passes every callback to it unchanged, while also collecting
 * format strings from string cells. A string arriving in a column that the column map sends to a
 * data column is converted to an Excel format for the given culture and stored in a grid of rows
 * by data columns. The grid is created in OnBeforeData, so that call must come before any string
 * OnData. It is handed to the wrapped handler through OnDataFormat just before that handler's
 * OnAfterData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalmeVio.Data.Access
{
    public class FormatStringReadingRowsetReaderHandler : RowsetReaderHandler
    {
        protected RowsetReaderHandler _originalHandler;
        protected CultureInfo _currentCulture;
        private int[] _columnMap;

        private List<string[]> _formatStrings;
        private int _formatStringColumnCount;

        private void SetFormatString(int col, int row, string fmtStr)
        {
            // A null value stores nothing, so that cell's slot keeps its default null.
            if (fmtStr == null)
                return;
            //Work out the excel format string.
            fmtStr = NumberFormatConvertor.ConvertOlapFormatStringToExcel(fmtStr, _currentCulture);

            // Appends empty rows of _formatStringColumnCount slots until the list reaches index
            // row; e.g. with 2 rows held and row 4 arriving, three rows are added.
            while (row >= _formatStrings.Count)
            {
                _formatStrings.Add(new string[_formatStringColumnCount]);
            }
            _formatStrings[_formatStrings.Count - 1][col] = fmtStr;
        }

        public FormatStringReadingRowsetReaderHandler(RowsetReaderHandler originalHandler, int[] columnMap, CultureInfo currentCulture)
        {
            _originalHandler = originalHandler;
            _columnMap = columnMap;
            _currentCulture = currentCulture;
            // Each grid row holds one slot per data column, up to the highest mapped index; e.g. a
            // map of {-1, 0, 2} gives 3 slots. An empty map makes Max throw.
            _formatStringColumnCount = _columnMap.Max() + 1;
        }

        public override void OnBegin()
        {
            _originalHandler.OnBegin();
        }

        public override bool ReadHeaders
        {
            get { return _originalHandler.ReadHeaders; }
        }

        public override bool ReadData
        {
            get { return _originalHandler.ReadData; }
        }

        public override void OnBeforeHeaders()
        {
            _originalHandler.OnBeforeHeaders();
        }

        public override void OnHeader(RowsetColumn Column)
        {
            _originalHandler.OnHeader(Column);
        }

        public override void OnAfterHeaders()
        {
            _originalHandler.OnAfterHeaders();
        }

        public override void OnBeforeData()
        {
            _formatStrings = new List<string[]>();
            _originalHandler.OnBeforeData();
        }

        public override void OnData(int Column, int Row, bool? Value)
        {
            _originalHandler.OnData(Column, Row, Value);
        }

        public override void OnData(int Column, int Row, DateTime? Value)
        {
            _originalHandler.OnData(Column, Row, Value);
        }

        public override void OnData(int Column, int Row, double? Value)
        {
            _originalHandler.OnData(Column, Row, Value);
        }

        public override void OnData(int Column, int Row, string Value)
        {
            int dataCol;
            // The map is indexed by source column, and -1 means the column carries no format
            // string; e.g. with map {-1, 0}, a string in column 1 is stored in slot 0.
            if ((dataCol = _columnMap [Column]) != -1)
                SetFormatString(dataCol, Row, Value);

            _originalHandler.OnData(Column, Row, Value);
        }

        public override void OnAfterData()
        {
            // The grid is delivered before OnAfterData, so the wrapped handler already has the
            // formats when it finishes its data.
            _originalHandler.OnDataFormat(_formatStrings);
            _originalHandler.OnAfterData();
        }

        public override void OnEnd()
        {
            _originalHandler.OnEnd();
        }
    }
}
