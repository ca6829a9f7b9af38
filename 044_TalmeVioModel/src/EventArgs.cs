using System;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model
{
	/// <summary>
	/// Arguments for events raised when a table is changed.
	/// </summary>
	public class TableEventArgs : EventArgs, ITableEventArgs
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="TableEventArgs"/> class.
		/// </summary>
		/// <param name="worksheet">The table's worksheet</param>
		/// <param name="tbl">The table's definition</param>
		public TableEventArgs(Worksheet worksheet, Table tbl)
		{
			// The arguments are stored without null checks. The setters are private, so the values
			// are fixed once constructed.
			this.Worksheet = worksheet;
			this.Table = tbl;
		}

		/// <summary>
		/// Gets the table's definition.
		/// </summary>
		public Table Table { get; private set; }
		/// <summary>
		/// The untyped interface member returns the same instance as the typed property.
		/// </summary>
		object ITableEventArgs.Table => this.Table;

		/// <summary>
		/// Gets the table's worksheet.
		/// </summary>
		public Worksheet Worksheet { get; private set; }
		object ITableEventArgs.Worksheet => this.Worksheet;
	}

	/// <summary>
	/// Arguments for events raised when a table's dimension has changed.
	/// </summary>
	public class TableDimensionEventArgs : TableEventArgs, ITableDimensionEventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TableDimensionEventArgs"/> class.
		/// </summary>
		/// <param name="worksheet">The table's worksheet.</param>
		/// <param name="tbl">The table's definition.</param>
		/// <param name="dimension">The dimension that the event applies to.</param>
		public TableDimensionEventArgs(Worksheet worksheet, Table tbl, Dimension dimension)
			: base(worksheet, tbl)
		{
			Dimension = dimension;
		}

		/// <summary>
		/// Gets the dimension that raised the event.
		/// </summary>
		public Dimension Dimension { get; private set; }

		/// <summary>
		/// These explicit members satisfy ITableDimensionEventArgs, which redeclares Table and
		/// Worksheet as object alongside Dimension.
		/// </summary>
		object ITableDimensionEventArgs.Dimension => Dimension;

		object ITableDimensionEventArgs.Table => this.Table;

		object ITableDimensionEventArgs.Worksheet => this.Worksheet;
	}
}
