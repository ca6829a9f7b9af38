using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;
namespace TalmeVio.Data.Readers
{
	/// <summary>
	/// Reads columns from a SQL IDataReader
	/// </summary>
	public class TableColumnQueryReader : RowsetReaderHandler
	{
		/// <summary>
		/// Gets or sets the columns.
		/// </summary>
		/// <value>The columns.</value>
		public List<Tuple<RowsetColumn, List<object>>> Columns { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this handler wants to read headers.
		/// </summary>
		public override bool ReadHeaders { get { return true; } }

		/// <summary>
		/// Gets a value indicating whether this handler wants to read data.
		/// </summary>
		public override bool ReadData { get { return true; } }

		/// <summary>
		/// Initializes a new instance of the <see cref="TableColumnQueryReader" /> class.
		/// </summary>
		public TableColumnQueryReader()
			: base()
		{
			Columns = new List<Tuple<RowsetColumn, List<object>>>();

			currentrow = -1;
		}

		/// <summary>
		/// Called when a header for a column is read.
		/// </summary>
		/// <param name="Column">The <see cref="TalmeVio.Data.Access.RowsetColumn"/> received from the query.</param>
		public override void OnHeader(RowsetColumn Column)
		{
			// Each header gets its own value list, so a column's header must arrive before any of
			// its data.
			Columns.Add(new Tuple<RowsetColumn, List<object>>(Column, new List<object>()));
		}

		#region data

		private int currentrow;

		private object[] row;

		private void AddData(int Column, object Value)
		{
			// Values are appended in arrival order and Row is not used. List position equals the
			// row only when every row sends every column once, in row order. A Column index past
			// the headers throws.
			Columns[Column].Item2.Add(Value);
		}

		/// <summary>
		/// Called when the value of a cell is read.
		/// </summary>
		/// <param name="Column">The column of the cell in the query. Where the first column is zero.</param>
		/// <param name="Row">The row of the cell in the query. Where the first row is zero.</param>
		/// <param name="Value">The value.</param>
		public override void OnData(int Column, int Row, bool? Value)
		{
			AddData(Column, Value);
		}
		/// <summary>
		/// Called when the value of a cell is read.
		/// </summary>
		/// <param name="Column">The column of where the cell is in the query. Where the first column is zero.</param>
		/// <param name="Row">The row of where the cell is in the query. Where the first row is zero.</param>
		/// <param name="Value">The value.</param>
		public override void OnData(int Column, int Row, DateTime? Value)
		{
			AddData(Column, Value);
		}
		/// <summary>
		/// Called when the value of a cell is read.
		/// </summary>
		/// <param name="Column">The column of where the cell is in the query. Where the first column is zero.</param>
		/// <param name="Row">The row of where the cell is in the query. Where the first row is zero.</param>
		/// <param name="Value">The value.</param>
		public override void OnData(int Column, int Row, double? Value)
		{
			AddData(Column, Value);
		}
		/// <summary>
		/// Called when the value of a cell is read.
		/// </summary>
		/// <param name="Column">The column of where the cell is in the query. Where the first column is zero.</param>
		/// <param name="Row">The row of where the cell is in the query. Where the first row is zero.</param>
		/// <param name="Value">The value.</param>
		public override void OnData(int Column, int Row, string Value)
		{
			AddData(Column, Value);
		}
		#endregion
	}
}
