/*
 * Walks every result set of an IDataReader and feeds each value to Handler, which must be set
 * before ReadAll. Headers come only from the first result set, while data rows from all sets are
 * numbered as one continuous sequence. Each value's type is decided by ReaderHelper.GetValue and
 * routed to the matching typed OnData overload.
 */
using System;
using System.Data;
using System.Globalization;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Read the contents of a data reader with a rowset handler.
	/// </summary>
	public class DataReaderReader
	{
		private CultureInfo m_culture;
		private IDataReader m_reader;
		private RowsetReaderHandler m_handler;

		/// <summary></summary>
		public DataReaderReader(CultureInfo culture, IDataReader reader)
		{
			m_culture = culture;
			m_reader = reader;
		}

		/// <summary></summary>
		public RowsetReaderHandler Handler { get { return m_handler; } set { m_handler = value; } }

		/// <summary></summary>
		public void ReadAll()
		{
			bool doMore = true;
			bool doneHeaders = false;
			bool doneData = false;
			// rowIndex is passed by reference so numbering continues across sets: three rows in
			// the first set make the second set start at 3.
			for (int rowIndex = 0; doMore;)
			{
				ProcessRecordset(ref rowIndex, ref doneHeaders, ref doneData);

				// The current set is processed before NextResult, so the reader must already be on
				// its first set.
				doMore = m_reader.NextResult();
			}
			// OnAfterData is called once at the end, and only if some set read data.
			if (doneData)
				m_handler.OnAfterData();
		}
		
		private void ProcessRecordset(ref int RowIndex, ref bool doneHeaders, ref bool doneData)
		{
			// Headers are read from the first set only; later sets are read with those columns.
			if (!doneHeaders)
			{
				// First time, should we read the headers?
				if (m_handler.ReadHeaders)
				{
					m_handler.OnBeforeHeaders();
					ReadHeaders();
					m_handler.OnAfterHeaders();
				}
				doneHeaders = true;
			}

			// ReadData is checked for each set, but OnBeforeData is sent only once.
			if (m_handler.ReadData)
			{
				if (!doneData)
				{
					m_handler.OnBeforeData();
				}
				ReadData(ref RowIndex);
				doneData = true;
			}
		}

		private void ReadHeaders()
		{
			for (int columnIndex = 0; columnIndex < m_reader.FieldCount; columnIndex++)
			{
				string columnName = m_reader.GetName(columnIndex);

				string type = m_reader.GetDataTypeName(columnIndex);

				// Create a column with the additional information about the field.
				RowsetColumn rsc = new RowsetColumn(columnIndex, columnName, columnName, DataTypes.Other, 0);

				// Signal this to the handler
				m_handler.OnHeader(rsc);
			}
		}

		private void ReadData(ref int RowIndex)
		{
			// Sized from the current set's FieldCount, so each set may have its own width.
			object[] values = new object[m_reader.FieldCount];
			while (m_reader.Read())
			{
				m_reader.GetValues(values);
				for (int column = 0; column < values.Length; ++column)
				{
					double numValue;
					bool boolValue;
					DateTime dateValue;
					string stringValue;
					// The type is chosen per value, not per column, so one column can reach
					// different overloads in different rows.
					DataTypes columnType = ReaderHelper.GetValue(values[column], out numValue, out boolValue, out dateValue, out stringValue);
					switch (columnType)
					{
						case DataTypes.Numeric:
							m_handler.OnData(column, RowIndex, numValue);
							break;
						case DataTypes.Boolean:
							m_handler.OnData(column, RowIndex, boolValue);
							break;
						case DataTypes.DateTime:
							m_handler.OnData(column, RowIndex, dateValue);
							break;
						default:
							m_handler.OnData(column, RowIndex, stringValue);
							break;
					}
				}
				RowIndex++;
			}
		}
	}
}
