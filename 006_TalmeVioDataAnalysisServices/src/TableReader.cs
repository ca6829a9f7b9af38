/*
 * Collects rowset cells into a list of object arrays, one per row, each as wide as the number of
 * header callbacks. A new row starts whenever a cell for column 0 arrives, so the row index passed
 * in is ignored and rows are formed purely by column order.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Read XmlData row object into a matrix of native objects
	/// Useful for reading queries back into a Table, hence the odd name.
	/// </summary>
	class TableReader : RowsetReaderHandler
	{

		/// <summary>
		/// Reset in OnBeforeHeaders and counted in OnHeader, so headers must be read before data
		/// for rows to have the right width.
		/// </summary>
		private int _columnCount;
		private List<object[]> _rows;
		private object[] _currentrow;
		public List<object[]> Rows => _rows;
		public override bool ReadHeaders => true;
		public override void OnBeforeHeaders()
		{
			_columnCount = 0;
		}
		public override void OnHeader(RowsetColumn Column)
		{
			_columnCount++;
		}

		public override bool ReadData => true;

		public override void OnBeforeData()
		{
			// Rows stays null until data reading begins.
			_rows = new List<object[]>();
		}

		public override void OnData(int Column, int Row, double? Value)
		{
			// Each row must begin with its column 0 cell, which creates the array and adds it to
			// Rows before the value is stored.
			if (Column == 0) OnNewRow();
			_currentrow[Column] = Value;
		}

		public override void OnData(int Column, int Row, bool? Value)
		{
			if (Column == 0) OnNewRow();
			_currentrow[Column] = Value;
		}
		public override void OnData(int Column, int Row, DateTime? Value)
		{
			if (Column == 0) OnNewRow();
			_currentrow[Column] = Value;
		}
		public override void OnData(int Column, int Row, string Value)
		{
			if (Column == 0) OnNewRow();
			_currentrow[Column] = Value;
		}

		private void OnNewRow()
		{
			_currentrow = new object[_columnCount];
			_rows.Add(_currentrow);
		}
	}
}
