/*
 * Wraps another rowset handler to capture key column values while a rowset is read. It claims both
 * headers and data, so it receives every callback. It records header names in arrival order and
 * stores the values of the table's key columns row by row in DataEntryOptions.RetrievedKeys. Each
 * event is forwarded to the wrapped handler only when that handler reads that kind of event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
	internal class DataEntryKeyTrackerHandler : RowsetReaderHandler
	{
		RowsetReaderHandler _originalHandler;
        Table _table;
        /// <summary>
        /// Holds field names by column position; SaveKey indexes it by column number, so headers
        /// must arrive before data.
        /// </summary>
        List<string> _orderedColumns;

		public DataEntryKeyTrackerHandler(RowsetReaderHandler originalHandler, Table table)
		{
			_originalHandler = originalHandler;
            _orderedColumns = new List<string>();
            _table = table;
		}

		public override void OnAfterData()
		{
			if (_originalHandler.ReadData)
			{
				_originalHandler.OnAfterData();
			}
		}

		public override void OnAfterHeaders()
		{
			if(_originalHandler.ReadHeaders)
			{
				_originalHandler.OnAfterHeaders();
			}
		}

		public override void OnBeforeData()
		{
			if (_originalHandler.ReadData)
			{
				_originalHandler.OnBeforeData();
			}
		}

		public override void OnBeforeHeaders()
		{
			if(_originalHandler.ReadHeaders)
			{
				_originalHandler.OnBeforeHeaders();
			}
		}

		/// <summary>
		/// OnBegin is forwarded unconditionally, and keys from any earlier read are cleared so row
		/// indexes start afresh.
		/// </summary>
		public override void OnBegin()
		{
			_originalHandler.OnBegin();
            _table.DataEntryOptions.RetrievedKeys.Clear();
		}
        
        /// <summary>
        /// Names are compared through ToLower, so key columns match regardless of case; columns not
        /// in KeyColumns are ignored.
        /// </summary>
        private void SaveKey(int column, int row, object value)
        {
            var index = _table.DataEntryOptions.KeyColumns.FindIndex(col => col.ToLower() == _orderedColumns[column].ToLower());
            if(index >= 0)
            {
                // Pads RetrievedKeys with one array per row, each sized to the key column count,
                // until the row index exists; a first value at row 2 adds three arrays, and keys
                // not yet set stay null.
                while (_table.DataEntryOptions.RetrievedKeys.Count <= row)
                {
                    _table.DataEntryOptions.RetrievedKeys.Add(new object[_table.DataEntryOptions.KeyColumns.Count]);
                }
                _table.DataEntryOptions.RetrievedKeys[row][index] = value;
            }
        }

        /// <summary>
        /// The key is saved before forwarding, so it is captured even when the wrapped handler
        /// skips data.
        /// </summary>
        public override void OnData(int Column, int Row, bool? Value)
        {
            SaveKey(Column, Row, Value);
			if (_originalHandler.ReadData)
			{
				_originalHandler.OnData(Column, Row, Value);
			}
        }

        public override void OnData(int Column, int Row, DateTime? Value)
        {
            SaveKey(Column, Row, Value);
			if (_originalHandler.ReadData)
			{
				_originalHandler.OnData(Column, Row, Value);
			}
        }

        public override void OnData(int Column, int Row, double? Value)
        {
            SaveKey(Column, Row, Value);
			if (_originalHandler.ReadData)
			{
				_originalHandler.OnData(Column, Row, Value);
			}
        }

        public override void OnData(int Column, int Row, string Value)
        {
            SaveKey(Column, Row, Value);
			if (_originalHandler.ReadData)
			{
				_originalHandler.OnData(Column, Row, Value);
			}
        }

        /// <summary>
        /// Column names are always recorded, because SaveKey reads them for every data cell, even
        /// when the wrapped handler does not read headers.
        /// </summary>
        public override void OnHeader(RowsetColumn Column)
        {
            _orderedColumns.Add(Column.FieldName);
			if(_originalHandler.ReadHeaders)
			{
				_originalHandler.OnHeader(Column);
			}
        }

        public override bool ReadData
        {
			get { return true; }
        }

        public override bool ReadHeaders
        {
			get { return true; }
		}
	}
}
