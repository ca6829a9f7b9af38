/*
 * Builds a DataTable from rowset callbacks. OnBegin creates the table, OnHeader adds one typed
 * column per field, and the OnData overloads fill a buffered row that is added when a different
 * row index arrives, with the last row added in OnAfterData. Each value is cast to its column's
 * declared type, and a value whose runtime type does not fit that type is stored as null. OnBegin
 * must run before any header or cell, since the table is null until then.
 */
using System;
using System.Data;
using TalmeVio.Data.Access;
namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Read a Rowset as a DataTable.  Simple version doesn't translate MultiDimensional concepts such as
	/// Crossjoining or Axis, and doesn't support numeric rowsources.
	/// </summary>
	class RowsetDataTableReaderHandler : RowsetReaderHandler
	{
		internal DataTable Table {get; private set;}

		/// <summary>
		/// Starts at -1, so the first cell, which has row 0, always opens a new row.
		/// </summary>
		int _currentRowIndex;
		/// <summary>
		/// Null until the first cell arrives, which is how OnAfterData knows whether any row
		/// exists.
		/// </summary>
		object[] _currentRow;
		public override bool ReadHeaders => true;
		public override bool ReadData => true;

		public override void OnBegin()
		{
			Table = new DataTable();
			_currentRowIndex = -1;
		}
		public override void OnHeader(RowsetColumn Column)
		{
            // The cast expects every header to be a RowsetColumnWithXsdType or one of its
            // subtypes, and the xsd type selects the column's CLR type.
            RowsetColumnWithXsdType rc = (RowsetColumnWithXsdType)Column;
			Table.Columns.Add(Column.FieldName, ReaderHelper.GetTypeFromXsdType(rc.XsdType));
		}

		/// <summary>
		/// Adds the buffered row when a cell for another row index arrives. Cells must come grouped
		/// by row: if row 0 came back after row 1, a second row would be created rather than
		/// merged.
		/// </summary>
		void CheckRowIndex(int Row)
		{
			if (Row != _currentRowIndex) // New row, completed _currentrow
			{
				if (_currentRow != null)
				{
					Table.Rows.Add(_currentRow);
				}
				_currentRowIndex = Row;
				_currentRow = new object[Table.Columns.Count];
			}	
		}

		/// <summary>
		/// Doubles are narrowed with explicit casts that truncate toward zero, so 2.9 put into an
		/// int column becomes 2. A string sent to a numeric column, a double sent to a string
		/// column, or a null value all give null and raise no error.
		/// </summary>
		private object GetSpecificType(int col, object o)
		{
			Type toType = Table.Columns[col].DataType;
			if (o is string && toType == typeof(string)) return (string) o;
			if (o is double)
			{
				if (toType == typeof(int)) return (int) (double) o;
				if (toType == typeof(double)) return (double) o;
				if (toType == typeof(decimal)) return (decimal) (double) o;
				if (toType == typeof(float)) return (float) (double) o;
				if (toType == typeof(short)) return (short) (double) o;
				if (toType == typeof(long)) return (long) (double) o;
				if (toType == typeof(byte)) return (byte) (double) o;
				if (toType == typeof(uint)) return (uint) (double) o;
				if (toType == typeof(ulong)) return (ulong) (double) o;
				if (toType == typeof(ushort)) return (ushort) (double) o;
			}
			if (o is bool && toType == typeof(bool)) return (bool) o;
			if (o is DateTime && toType == typeof(DateTime)) return (DateTime) o;
			return null;
		}
		public override void OnData(int Column, int Row, bool? Value)
		{
			CheckRowIndex(Row);
			_currentRow[Column] = GetSpecificType(Column, Value);
		}
		public override void OnData(int Column, int Row, DateTime? Value)
		{
			CheckRowIndex(Row);
			_currentRow[Column] = GetSpecificType(Column, Value);
		}
		public override void OnData(int Column, int Row, double? Value)
		{
			CheckRowIndex(Row);
			_currentRow[Column] = GetSpecificType(Column, Value);
		}
		public override void OnData(int Column, int Row, string Value)
		{
			CheckRowIndex(Row);
			_currentRow[Column] = GetSpecificType(Column, Value);
		}
		/// <summary>
		/// The last row never sees a following row index, so it is added here; when no cell arrived
		/// nothing is added.
		/// </summary>
		public override void OnAfterData()
		{	// Add final record
			if (_currentRow != null)
			{
				Table.Rows.Add(_currentRow);
			}
		}
	}
}
