/*
 * Builds output columns from an ordered list of field names: output position i takes the source
 * column whose FieldName equals fieldNames[i], and a source column named several times sends its
 * values to each of those positions. OnHeader fills a dictionary from source index to output
 * positions, used in place of the base int map, which stays null. The data overloads use this
 * dictionary and feed the base row buffer through OnOriginalData, so base flushing applies. The
 * output column count is the length of the name list.
 */
namespace TalmeVio.Data.Access
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Re-orders the columns to match the given field names, allowing a source column
	/// to be output more than once when its field name is duplicated.
	/// </summary>
	public class FieldReOrderWithDuplicatesRowsetReaderHandler : ColumnAdjustingRowsetReaderHandler
	{
		private string[] _fieldNames;

		/// <summary>
		/// Source column index to every output position it fills; source columns whose field is not
		/// listed have no key.
		/// </summary>
		private Dictionary<int, List<int>> _columnMappings;

		/// <summary></summary>
		public FieldReOrderWithDuplicatesRowsetReaderHandler(RowsetReaderHandler originalHandler, string[] fieldNames)
			: base(originalHandler, null)
		{
			this.SetFieldNames(fieldNames);
		}

		/// <summary></summary>
		protected void SetFieldNames(string[] fieldNames)
		{
			_columnMappings = new Dictionary<int, List<int>>();
			this._fieldNames = fieldNames;
			// The count is set here because the base map is null; null names leave the count at 0.
			if (fieldNames != null)
				this._outputColumnCount = fieldNames.Length;
		}

		/// <summary></summary>
		public override void OnBeforeHeaders()
		{
			// The base allocates the output array sized by the count; placeholders are then
			// written into it.
			base.OnBeforeHeaders();

			for (int i = 0; i < this._outputColumnCount; i++)
			{
				// Placeholders give names with no matching source column a header with empty
				// captions and type Other.
				this._outputColumns[i] = new RowsetColumn(i, "", "", DataTypes.Other, 0);
			}
		}

		/// <summary></summary>
		public override void OnHeader(RowsetColumn Column)
		{
			// Add a search for the duplicate fields and map the column to any of those duplicate fields
			bool fieldNamesContainsColumnField = _fieldNames.Contains(Column.FieldName);

			// Columns whose field is not in the list are dropped.
			if (fieldNamesContainsColumnField)
			{
				int newIndex = 0;
				// newIndex is the position in _fieldNames. Example: names {"A", "B", "A"} and a
				// source column 0 with field "A" map it to 0 and 2, with a clone made for 2.
				foreach(string m in this._fieldNames)
				{
					if (m == Column.FieldName)
					{
						List<int> mappings;
						if (!_columnMappings.TryGetValue(Column.Index, out mappings))
						{
							mappings = new List<int>();
							_columnMappings[Column.Index] = mappings;
						}

						RowsetColumn newColumn = (newIndex == Column.Index) ? Column : Column.CloneWithNewIndex(newIndex);
						this._outputColumns[newColumn.Index] = newColumn;
						mappings.Add(newIndex);
					}
					newIndex++;
				}
			}
		}

		/// <summary></summary>
		public override void OnData(int Column, int Row, bool? Value)
		{
			// Unmapped source columns are ignored; mapped ones are copied to every position in
			// their list.
			if (_columnMappings.ContainsKey(Column))
			{
				_columnMappings[Column].ForEach(mapped =>
				{
					OnOriginalData(mapped, Row, Value);
				});
			}
		}

		/// <summary></summary>
		public override void OnData(int Column, int Row, double? Value)
		{
			if (_columnMappings.ContainsKey(Column))
			{
				_columnMappings[Column].ForEach(mapped =>
				{
					OnOriginalData(mapped, Row, Value);
				});
			}
		}

		/// <summary></summary>
		public override void OnData(int Column, int Row, DateTime? Value)
		{
			if (_columnMappings.ContainsKey(Column))
			{
				_columnMappings[Column].ForEach(mapped =>
				{
					OnOriginalData(mapped, Row, Value);
				});
			}
		}

		/// <summary></summary>
		public override void OnData(int Column, int Row, string Value)
		{
			if (_columnMappings.ContainsKey(Column))
			{
				_columnMappings[Column].ForEach(mapped =>
				{
					OnOriginalData(mapped, Row, Value);
				});
			}
		}
	}
}
