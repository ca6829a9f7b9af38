namespace TalmeVio.Data.Access
{
	using System.Collections.Generic;

	/// <summary>
	/// Re-order the columns, dropping those that are not required.
	/// It selects only the columns that have fields that match outputFields.
	/// </summary>
	public class FieldAdjustingRowsetReaderHandler : ColumnAdjustingRowsetReaderHandler
	{
		private List<string> _outputFields;
		/// <summary>
		/// Hides the base list of the same name; this one holds every header until the map can be
		/// built.
		/// </summary>
		private List<RowsetColumn> _originalColumns;

		/// <summary></summary>
		public FieldAdjustingRowsetReaderHandler(RowsetReaderHandler originalHandler, List<string> outputFields)
			: base(originalHandler, null)
		{
			this._outputFields = outputFields;
		}

		/// <summary></summary>
		public override void OnBeforeHeaders()
		{
			// Headers are held back from the base until all have arrived, since the map depends on
			// every field name.
			this._originalColumns = new List<RowsetColumn>();
		}

		/// <summary></summary>
		public override void OnHeader(RowsetColumn Column)
		{
			this._originalColumns.Add(Column);
		}

		/// <summary></summary>
		public override void OnAfterHeaders()
		{
			int[] columnMap = new int[this._originalColumns.Count];

			for (int i = 0; i < columnMap.Length; i++)
			{
				// Columns not asked for stay at -1 and are dropped.
				columnMap[i] = -1;
			}

			int outputIndex = 0;

			HashSet<int> used = new HashSet<int>();

			foreach (string field in this._outputFields)
			{
				int index = -1;

				// Find the first one that hasn't been used, or we have no luck.
				do
				{
					// Repeated field names in the output list pick successive matching source
					// columns; e.g. fields {A, A} over columns {A, B, A} map 0 to 0 and 2 to 1.
					index = this._originalColumns.FindIndex(index + 1, c => c.FieldName == field);
				}
				while (index != -1 && used.Contains(index));

				// A requested field with no unused match is skipped, and later output indices
				// close up.
				if (index > -1)
				{
					columnMap[index] = outputIndex;
					used.Add(index);
					outputIndex++;
				}
			}

			// The map must be set before the base allocates output columns from its count.
			base.SetColumnMap(columnMap);
			base.OnBeforeHeaders();

			foreach (RowsetColumn c in this._originalColumns)
			{
				base.OnHeader(c);
			}

			base.OnAfterHeaders();
		}
	}
}
