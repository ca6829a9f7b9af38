/*
 * Sits between a rowset source and another handler and drops whole rows that the derived class
 * rejects. Cell values for one input row are buffered in _rowValues. When a cell for a different
 * row number arrives, or data ends, CheckData judges the buffered row, and a passing row has every
 * column replayed to the wrapped handler under a renumbered row. Headers are always captured into
 * _columns before data, since the row buffer is sized from it, but are forwarded only if the
 * wrapped handler asks for them.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Used to filter some data, intercepting the calls 
    /// and suppressing the work to an underlying handler.
    /// </summary>
	public abstract class RowsetReaderFilterHandler : RowsetReaderHandler
    {
        protected RowsetReaderHandler _handler;

        /// <summary>
        /// Output rows count only rows passed on: with input rows 0, 1 and 2 and row 1 rejected,
        /// the wrapped handler sees rows 0 and 1.
        /// </summary>
        protected int _currentInputRow = 0;
        protected int _currentOutputRow = 0;

        protected List<RowsetColumn> _columns;
        protected object[] _rowValues;

        /// <summary>
        /// Judges the buffered _rowValues once per input row; returning false drops that row.
        /// </summary>
        protected abstract bool CheckData();

        public RowsetReaderFilterHandler(RowsetReaderHandler handler)
        {
            _handler = handler;
        }

        public override bool ReadHeaders => true;
        public override bool ReadData => true;
        
        public override void OnBegin()
        {
            _handler.OnBegin();
        }

        public override void OnBeforeHeaders()
        {
            _columns = new List<RowsetColumn>();
            if (_handler.ReadHeaders)
            {
                _handler.OnBeforeHeaders();
            }
        }

        public override void OnHeader(RowsetColumn Column)
        {
            _columns.Add(Column);
            if (_handler.ReadHeaders)
            {
                _handler.OnHeader(Column);
            }
        }

        public override void OnAfterHeaders()
        {
            if (_handler.ReadHeaders)
            {
                _handler.OnAfterHeaders();
            }
        }

        public override void OnBeforeData()
        {
            // Starting at -1 makes the first cell of any non-negative row begin a new buffer, and
            // the null buffer keeps an empty row from being judged.
            _currentInputRow = -1;
            _currentOutputRow = 0;
            _rowValues = null;
            _handler.OnBeforeData();
        }

        public override void OnData(int Column, int Row, bool? Value)
        {
            AddData(Column, Row, Value);
        }

        public override void OnData(int Column, int Row, DateTime? Value)
        {
            AddData(Column, Row, Value);
        }

        public override void OnData(int Column, int Row, double? Value)
        {
            AddData(Column, Row, Value);
        }

        public override void OnData(int Column, int Row, string Value)
        {
            AddData(Column, Row, Value);
        }

        private void AddData(int Column, int Row, object Value)
        {
            // A new row number flushes the buffered row first, so the source must deliver all
            // cells of a row together.
            if (Row != _currentInputRow)
            {
                CheckAndEmitData();  // we're into the next row.

                _rowValues = new object[_columns.Count];
                _currentInputRow = Row;
            }
            // update current row value
            _rowValues[Column] = Value;
        }

        private void CheckAndEmitData()
        {
            if (_rowValues != null )
            {
                if ( CheckData())
                {
                    // emit
                    for (int i=0; i< _columns.Count; i++)
                    {
                        // Each value is cast to its column's DataType to pick the matching
                        // overload; a column whose DataType matches none of these four cases is
                        // not passed on.
                        switch (_columns[i].DataType)
                        {
                            case DataTypes.Boolean:
                                _handler.OnData(i, _currentOutputRow, (bool?)_rowValues[i]);
                                break;
                            case DataTypes.DateTime:
                                _handler.OnData(i, _currentOutputRow, (DateTime?)_rowValues[i]);
                                break;
                            case DataTypes.Numeric:
                                _handler.OnData(i, _currentOutputRow, (double?)_rowValues[i]);
                                break;
                            case DataTypes.Other:
                                _handler.OnData(i, _currentOutputRow, (string)_rowValues[i]);
                                break;
                        }
                    }
                    _currentOutputRow += 1;
                }
            }
        }

        public override void OnAfterData()
        {
            // The last buffered row has no later row to flush it, so it is judged here before the
            // wrapped handler learns that data has ended.
            CheckAndEmitData();
            _handler.OnAfterData();
        }

        public override void OnEnd()
        {
            _handler.OnEnd();
        }
    }
}
