using System;
using System.Collections.Generic;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;

namespace TalmeVio.View.DataView
{
	/// <summary>
	/// Reads a worksheet range as a rowset: the first row gives the column names when the range has
	/// headers, each column's type is taken from its values, and hidden rows are skipped unless
	/// asked for.
	/// </summary>
	public class ExcelDataReader : ExcelDataReaderBase
	{
		private readonly Range _range;
		private readonly bool _hasHeaders;
		private readonly bool _readHiddenCells;
		private readonly RowsetReaderHandler _handler;

		public ExcelDataReader(Range range, bool hasHeaders, bool readHiddenCells, CultureInfo CurrentCulture, RowsetReaderHandler handler)
			: base(CurrentCulture)
		{
			_range = range;
			_hasHeaders = hasHeaders;
			_readHiddenCells = readHiddenCells;
			_handler = handler;
		}

		public ExcelDataReader(IDataSourcedObject source, CultureInfo CurrentCulture, RowsetReaderHandler handler)
			: this(source.DataRange, source.DataRangeHasHeaders, source.DataRangeReadHiddenCells, CurrentCulture, handler)
		{ }

		public ExcelDataReader(RangeTable table, CultureInfo CurrentCulture, RowsetReaderHandler handler)
			: this(table.Range, table.DataRangeHasHeaders, table.DataRangeReadHiddenCells, CurrentCulture, handler)
		{ }

		/// <summary>
		/// Sends the whole range to the handler.
		/// </summary>
		public void ReadAll()
		{
			ReadAll(_handler);
		}

		/// <summary>
		/// Reads the range into memory and replays it as an IDataReader.
		/// </summary>
		public System.Data.IDataReader ToDataReader()
		{
			var reader = new RowsetReader();
			ReadAll(reader);
			return new RowsetCacheReplayer((RowsetReaderHandler)null, reader.Rowset).ToDataReader();
		}

		/// <summary>
		/// The range's columns: names from the header row (or "Column1"...), types from the values.
		/// Null until InitialiseColumns or ReadAll; entries replaced before ReadAll are sent as they are.
		/// </summary>
		public List<RowsetColumn> Columns { get; private set; }

		public void InitialiseColumns()
		{
			Columns = GetColumns(GetRangeData());
		}

		private object[,] GetRangeData()
		{
			object[,] data = _range == null ? null : GetData(_range);
			if (data == null && _range != null && _range.RowCount == 1 && _range.ColumnCount == 1)
				data = new object[,] { { _range.Value } };
			return data;
		}

		private List<RowsetColumn> GetColumns(object[,] data)
		{
			int rows = data?.GetLength(0) ?? 0, cols = data?.GetLength(1) ?? 0;
			var columns = new List<RowsetColumn>();
			for (int c = 0; c < cols; c++)
			{
				string name = _hasHeaders && rows > 0 ? Convert.ToString(data[0, c], _currentCulture) : null;
				if (string.IsNullOrEmpty(name))
					name = "Column" + (c + 1);
				columns.Add(new RowsetColumn(c, name, name, GetColumnType(data, c, _hasHeaders ? 1 : 0)));
			}
			return columns;
		}

		private void ReadAll(RowsetReaderHandler handler)
		{
			object[,] data = GetRangeData();
			int rows = data?.GetLength(0) ?? 0;
			int first = _hasHeaders ? 1 : 0;
			if (Columns == null)
				Columns = GetColumns(data);
			int cols = Columns.Count;

			handler.OnBegin();
			if (handler.ReadHeaders || handler.ReadData)
			{
				handler.OnBeforeHeaders();
				foreach (var column in Columns)
					handler.OnHeader(column);
				handler.OnAfterHeaders();
			}
			if (handler.ReadData)
			{
				handler.OnBeforeData();
				int outRow = 0;
				for (int r = first; r < rows; r++)
				{
					if (!_readHiddenCells && _range[r, 0].EntireRow.Hidden)
						continue;
					for (int c = 0; c < cols; c++)
						SendValue(handler, c, outRow, Columns[c].DataType, data[r, c]);
					outRow++;
				}
				handler.OnAfterData();
			}
			handler.OnEnd();
		}

		private void SendValue(RowsetReaderHandler handler, int col, int row, DataTypes type, object value)
		{
			switch (type)
			{
				case DataTypes.Numeric:
					handler.OnData(col, row, TryGetDouble(value, out double d) ? d : (double?)null);
					break;
				case DataTypes.DateTime:
					handler.OnData(col, row, value is DateTime dt ? dt : (DateTime?)null);
					break;
				case DataTypes.Boolean:
					handler.OnData(col, row, value is bool b ? b : (bool?)null);
					break;
				default:
					handler.OnData(col, row, value == null ? null : Convert.ToString(value, _currentCulture));
					break;
			}
		}

		/// <summary>
		/// A column is numeric, a date or a flag when every non-blank value is one; otherwise text.
		/// </summary>
		private DataTypes GetColumnType(object[,] data, int col, int first)
		{
			DataTypes? type = null;
			for (int r = first; r < data.GetLength(0); r++)
			{
				object v = data[r, col];
				if (v == null || (v is string s && s.Length == 0))
					continue;
				DataTypes t = v is DateTime ? DataTypes.DateTime : v is bool ? DataTypes.Boolean
					: v is string ? DataTypes.String : TryGetDouble(v, out _) ? DataTypes.Numeric : DataTypes.String;
				if (type != null && type != t)
					return DataTypes.String;
				type = t;
			}
			return type ?? DataTypes.String;
		}
	}
}
