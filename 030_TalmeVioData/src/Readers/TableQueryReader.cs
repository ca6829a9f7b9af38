using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Readers
{
	/// <summary>
	/// Reads columns from a SQL IDataReader
	/// </summary>
	public class TableQueryReader : RowsetReaderHandler
	{
		/// <summary>
		/// Gets or sets the columns.
		/// </summary>
		/// <value>The columns.</value>
		public List<RowsetColumn> Columns { get; private set; }

		/// <summary>
		/// Gets or sets the data.
		/// </summary>
		/// <value>The data.</value>
		public List<object[]> Data { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this handler wants to read headers.
		/// </summary>
		public override bool ReadHeaders { get { return true; } }

		/// <summary>
		/// Gets a value indicating whether this handler wants to read data.
		/// </summary>
		public override bool ReadData { get { return true; } }

		/// <summary>
		/// Initializes a new instance of the <see cref="TableQueryReader" /> class.
		/// </summary>
		public TableQueryReader()
			: base()
		{
			Columns = new List<RowsetColumn>();
			Data = new List<object[]>();

			// -1 differs from the first row index 0, so the first cell opens a row.
			currentrow = -1;
		}

		/// <summary>
		/// Called when a header for a column is read.
		/// </summary>
		/// <param name="Column">The <see cref="TalmeVio.Data.Access.RowsetColumn"/> received from the query.</param>
		public override void OnHeader(RowsetColumn Column)
		{
			Columns.Add(Column);
		}

		#region data

		private int currentrow;

		private object[] row;

		/// <summary>
		/// A row is buffered until a cell for a different row arrives, and only then added to Data.
		/// With cells for rows 0, 0, 1, row 0 is added when the first row-1 cell is seen.
		/// OnAfterData flushes the last row; with no data, row stays null and Data stays empty.
		/// </summary>
		private void CheckRow(int Row)
		{
			if (Row != currentrow)
			{
				if (row != null)
					Data.Add(row);

				// Sized from the headers read so far, so every header must come before data. A
				// Column index at or beyond that size throws.
				row = new object[Columns.Count];
				currentrow = Row;
			}
		}

		/// <summary>
		/// Called when the value of a cell is read.
		/// </summary>
		/// <param name="Column">The column of the cell in the query. Where the first column is zero.</param>
		/// <param name="Row">The row of the cell in the query. Where the first row is zero.</param>
		/// <param name="Value">The value.</param>
		public override void OnData(int Column, int Row, bool? Value)
		{
			CheckRow(Row);

			row[Column] = Value;
		}
		/// <summary>
		/// Called when the value of a cell is read.
		/// </summary>
		/// <param name="Column">The column of where the cell is in the query. Where the first column is zero.</param>
		/// <param name="Row">The row of where the cell is in the query. Where the first row is zero.</param>
		/// <param name="Value">The value.</param>
		public override void OnData(int Column, int Row, DateTime? Value)
		{
			CheckRow(Row);

			row[Column] = Value;
		}
		/// <summary>
		/// Called when the value of a cell is read.
		/// </summary>
		/// <param name="Column">The column of where the cell is in the query. Where the first column is zero.</param>
		/// <param name="Row">The row of where the cell is in the query. Where the first row is zero.</param>
		/// <param name="Value">The value.</param>
		public override void OnData(int Column, int Row, double? Value)
		{
			CheckRow(Row);

			row[Column] = Value;
		}
		/// <summary>
		/// Called when the value of a cell is read.
		/// </summary>
		/// <param name="Column">The column of where the cell is in the query. Where the first column is zero.</param>
		/// <param name="Row">The row of where the cell is in the query. Where the first row is zero.</param>
		/// <param name="Value">The value.</param>
		public override void OnData(int Column, int Row, string Value)
		{
			CheckRow(Row);

			row[Column] = Value;
		}

		/// <summary>
		/// Called when the data has all been read.
		/// The final row needs to be added
		/// </summary>
		public override void OnAfterData()
		{
			// The final row needs adding
			CheckRow(currentrow + 1);
		}
		#endregion
	}
}
