/*
 * Sits between a rowset source and another handler and moves, drops or keeps columns using an int
 * map where each source column index holds its output index, or -1 to drop it. OnHeader collects
 * headers into an output-ordered array, which is only forwarded in OnAfterHeaders. OnData values
 * are buffered per row in OnOriginalData and forwarded as a whole row once a different row number
 * arrives; OnAfterData pushes one more row number to flush the last row. Calls must follow the
 * order headers first, then data, because each stage allocates state the next one reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Renumbers columns. Can be used to re-order data, drop columns, and clone columns.
	/// </summary>
	public class ColumnAdjustingRowsetReaderHandler : RowsetReaderHandler
	{
		/// <summary></summary>
		protected RowsetReaderHandler _originalHandler;

		// An array with a value for each originating column that contains the index of the output column
		private int[] _columnMap;
		/// <summary>
		/// Number of output columns, one more than the largest map entry; derived classes may set
		/// it directly. Example: map {1, -1, 0} gives 2.
		/// </summary>
		internal int _outputColumnCount;
		/// <summary>
		/// Output headers indexed by output position; filled in OnHeader and read during a row
		/// flush for each column's DataType.
		/// </summary>
		internal RowsetColumn[] _outputColumns;
		/// <summary>
		/// Values of the row being assembled, indexed by output column; null until the first data
		/// value arrives.
		/// </summary>
		private object[] _originalValues;
		/// <summary>
		/// Row number of the buffered values; -1 before any data.
		/// </summary>
		private int _currentRow;
		private List<RowsetColumn> _originalColumns;

		/// <summary>Original columns</summary>
		public IEnumerable<RowsetColumn> OriginalColumns { get { return _originalColumns; } }

		/// <summary></summary>
		public ColumnAdjustingRowsetReaderHandler(RowsetReaderHandler originalHandler, int[] columnMap)
		{
			_originalHandler = originalHandler;
			SetColumnMap(columnMap);
		}

		/// <summary></summary>
		protected void SetColumnMap(int[] columnMap)
		{
			_columnMap = columnMap;
			// A null or empty map leaves _outputColumnCount unchanged, so a subclass that passes
			// null can set the map or the count later.
			if (_columnMap != null && _columnMap.Length > 0)
				_outputColumnCount = _columnMap.Max() + 1;
		}

		/// <summary></summary>
		public override void OnBegin()
		{
			_originalHandler.OnBegin();
		}

		/// <summary></summary>
		public override bool ReadHeaders { get { return _originalHandler.ReadHeaders; } }

		/// <summary></summary>
		public override void OnBeforeHeaders()
		{
			// Sized from _outputColumnCount, so the map or count must be set before headers start.
			_outputColumns = new RowsetColumn[_outputColumnCount];
			_originalColumns = new List<RowsetColumn>();
			_originalHandler.OnBeforeHeaders();
		}
		/// <summary></summary>
		public override void OnHeader(RowsetColumn Column)
		{
			_originalColumns.Add(Column);
			// Column.Index indexes the map directly, so every source column needs an entry.
			int newIndex = _columnMap[Column.Index];
			if (newIndex == -1)
				return;
			// A header is cloned only when its position changes; a column that keeps its index is
			// reused as is.
			RowsetColumn newColumn = (newIndex == Column.Index) ? Column : Column.CloneWithNewIndex(newIndex);
			_outputColumns[newColumn.Index] = newColumn;
		}
		/// <summary></summary>
		public override void OnAfterHeaders()
		{
			foreach (RowsetColumn col in _outputColumns)
				_originalHandler.OnHeader(col);
			_originalHandler.OnAfterHeaders();
		}

		/// <summary></summary>
		public override bool ReadData { get { return _originalHandler.ReadData; } }

		/// <summary></summary>
		public override void OnBeforeData()
		{
			// Resetting to -1 makes the first value start a new row instead of flushing.
			_currentRow = -1;
			_originalValues = null;
			_originalHandler.OnBeforeData();
		}
		/// <summary>
		/// Despite the parameter name, OnOriginalColumn receives the output column index; OnData
		/// overloads translate it first.
		/// </summary>
		internal void OnOriginalData(int OriginalColumn, int Row, object Value)
		{
			// A new row number means the buffered row is complete, so all values of a row must
			// arrive together and rows must not interleave.
			if (Row != _currentRow)
			{
				// On the very first value there is nothing to flush yet.
				if (_originalValues != null)
				{
					for (int i = 0; i < _outputColumnCount; i++)
					{
						// Strings are forwarded as strings whatever the column's declared type.
						string strVal = _originalValues[i] as string;
						if (strVal != null)
						{
							_originalHandler.OnData(i, _currentRow, strVal);
						}
						else
						{
							object val = _originalValues[i];
							// An output slot with no header gives a null DataType and falls to the
							// default branch.
							switch (_outputColumns[i]?.DataType)
							{
								case DataTypes.Numeric:
									_originalHandler.OnData(i, _currentRow, (double?)val);
									break;
								case DataTypes.DateTime:
									_originalHandler.OnData(i, _currentRow, (DateTime?)val);
									break;
								case DataTypes.Boolean:
									_originalHandler.OnData(i, _currentRow, (bool?)val);
									break;
								default:
									// The default branch picks the overload from the runtime type;
									// a null value ends in the string overload as null.
									if (val is double?)
										_originalHandler.OnData(i, _currentRow, (double?)val);
									else if (val is DateTime?)
										_originalHandler.OnData(i, _currentRow, (DateTime?)val);
									else if (val is bool?)
										_originalHandler.OnData(i, _currentRow, (bool?)val);
									else
										_originalHandler.OnData(i, _currentRow, (string)val);
									break;
							}
						}
					}
				}
				// A fresh buffer keeps values of the previous row from leaking into columns the
				// next row leaves empty.
				_originalValues = new object[_outputColumnCount];
				_currentRow = Row;
			}
			// Null values are not stored, leaving the slot null for the flush.
			if (Value != null)
				_originalValues[OriginalColumn] = Value;
		}
		/// <summary></summary>
		public override void OnData(int Column, int Row, bool? Value)
		{
			// Example with map {1, -1, 0}: source column 0 lands in output 1, column 1 is dropped,
			// column 2 lands in output 0.
			int newColumn = _columnMap[Column];
			if (newColumn == -1)
				return;
			OnOriginalData(newColumn, Row, Value);
		}
		/// <summary></summary>
		public override void OnData(int Column, int Row, double? Value)
		{
			int newColumn = _columnMap[Column];
			if (newColumn == -1)
				return;
			OnOriginalData(newColumn, Row, Value);
		}
		/// <summary></summary>
		public override void OnData(int Column, int Row, DateTime? Value)
		{
			int newColumn = _columnMap[Column];
			if (newColumn == -1)
				return;
			OnOriginalData(newColumn, Row, Value);
		}
		/// <summary></summary>
		public override void OnData(int Column, int Row, string Value)
		{
			int newColumn = _columnMap[Column];
			if (newColumn == -1)
				return;
			OnOriginalData(newColumn, Row, Value);
		}
		/// <summary></summary>
		public override void OnDataFormat(List<string[]> cellFormats)
		{
			_originalHandler.OnDataFormat(cellFormats);
		}
		/// <summary></summary>
		public override void OnAfterData()
		{
			// A row number one past the current forces the last buffered row out; with no data
			// rows the buffer is still null, so nothing is sent.
			OnOriginalData(0, _currentRow + 1, null);
			_originalHandler.OnAfterData();
		}

		/// <summary></summary>
		public override void OnEnd()
		{
			_originalHandler.OnEnd();
		}
	}
}
