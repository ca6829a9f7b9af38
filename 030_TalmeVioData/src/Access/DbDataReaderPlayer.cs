/*
 * Replays the current result set of a DbDataReader into a handler: headers are typed from the
 * provider's type names through ReaderHelper.GetDataType, then each row's values go to the OnData
 * overload matching their column type. Headers are always sent, while data is sent only when the
 * handler asks for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Play the contents of a DbDataReader back into a RowsetReaderHandler object 
	/// </summary>
	public class DbDataReaderPlayer
	{
		/// <summary>
		/// Replay the entire contents of the reader onto the handler.
		/// </summary>
		public void PlayAll(DbDataReader reader, RowsetReaderHandler handler)
		{
			// Column types found from the headers are reused for every row.
			DataTypes[] columnTypes = SetupHeaders(handler, reader);
			if (handler.ReadData)
			{
				ReadData(handler, reader, columnTypes);
			}
		}

		private DataTypes[] SetupHeaders(RowsetReaderHandler handler, DbDataReader reader)
		{
			List<DataTypes> columnTypes = new List<DataTypes>();
			handler.OnBeforeHeaders();
			for (int columnIndex = 0; columnIndex < reader.FieldCount; columnIndex++)
			{
				string fieldName = reader.GetName(columnIndex);
				// The type comes from the declared type name, not from the values.
				DataTypes dataType = ReaderHelper.GetDataType(reader.GetDataTypeName(columnIndex));
				columnTypes.Add(dataType);
				RowsetColumn rsc = new RowsetColumn(columnIndex, fieldName, fieldName, dataType, 0);
				handler.OnHeader(rsc);
			}
			handler.OnAfterHeaders();

			return columnTypes.ToArray();
		}

		private void ReadData(RowsetReaderHandler handler, DbDataReader reader, DataTypes[] dataTypes)
		{
			handler.OnBeforeData();
			int rowIndex = 0;
			while (reader.Read())
			{
				for (int columnIndex = 0; columnIndex < reader.FieldCount; ++columnIndex)
				{
					// Rows are numbered from 0 in read order.
					OnData(columnIndex, rowIndex, handler, reader.GetValue(columnIndex), dataTypes[columnIndex]);
				}
				rowIndex++;
			}
			handler.OnAfterData();
		}

		private void OnData(int nCol, int nRow, RowsetReaderHandler handler, object val, DataTypes type)
		{
			// Null and DBNull always become a null string, whatever the column type.
			if (val == null || val == DBNull.Value)
			{
				handler.OnData(nCol, nRow, (string)null);
				return;
			}
			switch (type)
			{
				case DataTypes.Boolean:
					// The "as" cast yields null when the value is not that type, so a mismatch
					// sends null instead of throwing.
					handler.OnData(nCol, nRow, val as bool?);
					break;
				case DataTypes.DateTime:
					handler.OnData(nCol, nRow, val as DateTime?);
					break;
				case DataTypes.Numeric:
					{
						double? num = ReaderHelper.GetNumber(val);
						handler.OnData(nCol, nRow, num);
						break;
					}
				default:
					// Any other type is sent as its ToString text.
					handler.OnData(nCol, nRow, val.ToString());
					break;
			}
		}
	}
}
