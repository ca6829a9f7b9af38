/*
 * Wraps another handler and forwards every call unchanged except headers, where a caption array
 * indexed by column position can replace a column's caption. Data calls pass through with the same
 * column numbers, since renaming never moves columns.
 */
using System.Collections.Generic;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Assigns override captions to columns based on their column number.
	/// </summary>
	public class ColumnRenamingRowsetReaderHandler : RowsetReaderHandler
	{
		/// <summary></summary>
		protected RowsetReaderHandler _originalHandler;

		/// <summary>
		/// Override captions by column index; entries may be null, and the array may be shorter
		/// than the column count.
		/// </summary>
		private string[] _columnCaptions;

		/// <summary></summary>
		public ColumnRenamingRowsetReaderHandler(RowsetReaderHandler originalHandler, string[] columnCaptions)
		{
			_originalHandler = originalHandler;
			SetColumnMap(columnCaptions);
		}

		/// <summary></summary>
		protected void SetColumnMap(string[] columnCaptions)
		{
			_columnCaptions = columnCaptions;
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
			_originalHandler.OnBeforeHeaders();
		}
		/// <summary></summary>
		public override void OnHeader(RowsetColumn Column)
		{
			// Indexes past the array end get no override. Example: captions {null, "Sales"} leaves
			// column 0 as is, renames column 1 unless it is already "Sales", and leaves column 2
			// untouched.
			string caption = (Column.Index < _columnCaptions.Length) ? _columnCaptions[Column.Index] : null;
			// When there is nothing to change, the original column object is sent, avoiding a
			// clone.
			if (caption == null || caption == Column.Caption)
			{
				_originalHandler.OnHeader(Column);
			}
			else
			{
				// A clone carries the new caption so the incoming column object is left unchanged.
				RowsetColumn newColumn = Column.CloneWithNewCaption(caption);
				_originalHandler.OnHeader(newColumn);
			}
		}
		/// <summary></summary>
		public override void OnAfterHeaders()
		{
			_originalHandler.OnAfterHeaders();
		}

		/// <summary></summary>
		public override bool ReadData { get { return _originalHandler.ReadData; } }

		/// <summary></summary>
		public override void OnBeforeData()
		{
			_originalHandler.OnBeforeData();
		}
		/// <summary></summary>
		public override void OnData(int Column, int Row, bool? Value)
		{
			_originalHandler.OnData(Column, Row, Value);
		}
		/// <summary></summary>
		public override void OnData(int Column, int Row, double? Value)
		{
			_originalHandler.OnData(Column, Row, Value);
		}
		/// <summary></summary>
		public override void OnData(int Column, int Row, System.DateTime? Value)
		{
			_originalHandler.OnData(Column, Row, Value);
		}
		/// <summary></summary>
		public override void OnData(int Column, int Row, string Value)
		{
			_originalHandler.OnData(Column, Row, Value);
		}
		/// <summary></summary>
		public override void OnDataFormat(List<string[]> cellFormats)
		{
			_originalHandler.OnDataFormat(cellFormats);
		}
		/// <summary></summary>
		public override void OnAfterData()
		{
			_originalHandler.OnAfterData();
		}

		/// <summary></summary>
		public override void OnEnd()
		{
			_originalHandler.OnEnd();
		}
	}
}
